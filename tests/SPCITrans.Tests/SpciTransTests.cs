/*
 * Runs each SpciTrans job against a Scanner on a serial port, with a separate port number for each
 * test. The Connection helper opens the Scanner and the device, optionally initializes, and closes
 * both afterwards. All tests use the one instance from SpciTrans.Instance, which hands back the
 * existing context for a port already open. Scanner hooks inject NAKs, corrupted replies and power
 * cycles, so the tests can check how the jobs recover and what survives a restart. Most tests skip
 * InitializeSPCI; only the capability test and the array-splitting test call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ScannerStandIn;
using SPCITrans;
using Xunit;

// The tests share the SpciTrans singleton, so none run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
#pragma warning disable CS0618 // GetFirmwareVersion is obsolete but still a job

namespace SPCITrans.Tests
{
    /// <summary>
    /// A scanner stand-in on COM&lt;N&gt; with the device opened, both closed on dispose
    /// </summary>
    internal sealed class Connection : IDisposable
    {
        /// <summary>
        /// Created before OpenDevice on the same port number; OpenAndCloseDevice shows that opening
        /// a port with no Scanner does not succeed.
        /// </summary>
        internal readonly Scanner Scanner;
        /// <summary>
        /// Filled by OpenDevice and, when initialize is true, updated through ref by
        /// InitializeSPCI; every job in the tests reads it from here.
        /// </summary>
        internal SerialCommContext Context;

        internal Connection(int portNumber, bool initialize = true)
        {
            Scanner = new Scanner(portNumber);
            Assert.Equal(DeviceOpenStatus.Success, SpciTrans.Instance().OpenDevice(portNumber, out Context));
            if (initialize)
                Assert.True(SpciTrans.Instance().InitializeSPCI(ref Context));
        }

        /// <summary>
        /// Asserts that the read succeeds, so a missing id comes back as a value with Invalid type
        /// rather than a failure.
        /// </summary>
        internal ParamSendValue Get(int id)
        {
            ParamSendValue value;
            Assert.True(SpciTrans.Instance().GetParameter(Context, id, out value));
            return value;
        }

        /// <summary>
        /// The CloseDevice result is ignored, since OpenAndCloseDevice closes the context itself,
        /// and a second close returns false.
        /// </summary>
        public void Dispose()
        {
            SpciTrans.Instance().CloseDevice(Context);
            Scanner.Dispose();
        }
    }

    public class SpciTransTests
    {
        private static readonly SpciTrans spci = SpciTrans.Instance();

        [Fact]
        public void OpenAndCloseDevice()
        {
            using (Connection connection = new Connection(31, false))
            {
                Assert.Equal("COM31", connection.Context.PortName);
                SerialCommContext again;
                // Opening a port that is already open returns the existing context object instead
                // of a new one.
                Assert.Equal(DeviceOpenStatus.Success, spci.OpenDevice(31, out again));
                Assert.Same(connection.Context, again);
                Assert.True(spci.CloseDevice(connection.Context));
                // A second close of the same context reports false.
                Assert.False(spci.CloseDevice(connection.Context));
            }
            SerialCommContext context;
            Assert.Equal(DeviceOpenStatus.InvalidParameter, spci.OpenDevice(0, out context));
            // No Scanner is opened on port 39, so opening it fails; the exact status is not
            // pinned.
            Assert.NotEqual(DeviceOpenStatus.Success, spci.OpenDevice(39, out context));
        }

        [Fact]
        public void InitializeNegotiatesCapabilities()
        {
            // Initialization fills Context.Capability from the scanner's reply; its text lists the
            // fixed fields and the supported command pairs.
            using (Connection connection = new Connection(32))
            {
                string capability = connection.Context.Capability.ToString();
                // The trailing comma keeps 64 from matching a longer number such as 640.
                Assert.Contains("Maximum packet size = 64,", capability);
                Assert.Contains("(Action, SetDefaults) (DataRequest, RevisionRequest)", capability);
            }
        }

        [Fact]
        public void GetFirmwareVersionResendsOnlyWhenTheNakAsks()
        {
            // No initialization here: the firmware job works on a freshly opened context.
            using (Connection connection = new Connection(33, false))
            {
                string revision;
                Assert.True(spci.GetFirmwareVersion(connection.Context, out revision));
                Assert.Equal(Scanner.FirmwareRevision, revision);

                // After one NAK asking for a resend, the job sends again and still returns the
                // revision.
                connection.Scanner.NakNextRequest(1); // Resend
                Assert.True(spci.GetFirmwareVersion(connection.Context, out revision));
                Assert.Equal(Scanner.FirmwareRevision, revision);

                // A corrupted reply is recovered from as well, and the revision still matches.
                connection.Scanner.CorruptNextReply();
                Assert.True(spci.GetFirmwareVersion(connection.Context, out revision));
                Assert.Equal(Scanner.FirmwareRevision, revision);

                // A denial NAK is not resent, and the job returns false.
                connection.Scanner.NakNextRequest(5); // Denied
                Assert.False(spci.GetFirmwareVersion(connection.Context, out revision));
            }
        }

        [Fact]
        public void GetParameterReadsRawAndDecoded()
        {
            using (Connection connection = new Connection(34, false))
            {
                byte[] raw;
                // The byte[] overload returns the record as sent: header byte 0x00 for page 0,
                // setting number 1, then the one-byte value 1.
                Assert.True(spci.GetParameter(connection.Context, 1, out raw));
                Assert.Equal(new byte[] { 0x00, 1, 1 }, raw);
                ParamSendValue word = connection.Get(800);
                Assert.Equal(SettingType.WordType, word.Type);
                // Word values stay little-endian: 0xCD then 0xAB for 0xABCD.
                Assert.Equal(new byte[] { 0xCD, 0xAB }, word.SettingValue);

                // An id the scanner lacks still reads successfully, but it comes back with Invalid
                // type and no value.
                ParamSendValue missing = connection.Get(3);
                Assert.Equal(SettingType.Invalid, missing.Type);
                Assert.Null(missing.SettingValue);
                ParamSendValue value;
                // 1024 has no page, so the read fails.
                Assert.False(spci.GetParameter(connection.Context, 1024, out value));
            }
        }

        [Fact]
        public void GetParametersReadsIdsOnSeveralPages()
        {
            using (Connection connection = new Connection(35, false))
            {
                Dictionary<ushort, ParamSendValue> values;
                // Ids 2, 260, 600 and 900 fall on pages 0, 1, 2 and 3, one on each.
                Assert.True(spci.GetParameters(connection.Context, new List<ushort> { 2, 260, 600, 900 }, out values));
                Assert.Equal(new ushort[] { 2, 260, 600, 900 }, values.Keys.OrderBy(id => id));
                Assert.Equal(new byte[] { 5 }, values[260].SettingValue);
                Assert.Equal(new byte[] { 7 }, values[600].SettingValue);
                // Id 900 is read as a 40-byte array.
                Assert.Equal(40, values[900].SettingValue.Length);
            }
        }

        [Fact]
        public void GetAllParametersReadsCurrentAndDefaultValues()
        {
            using (Connection connection = new Connection(36, false))
            {
                Dictionary<ushort, ParamSendValue> current, defaults;
                Assert.True(spci.GetAllParameters(connection.Context, false, out current));
                Assert.True(spci.GetAllParameters(connection.Context, true, out defaults));
                // The full read lists every id the scanner holds, across all four pages.
                Assert.Equal(new ushort[] { 1, 2, 100, 260, 300, 392, 520, 600, 800, 900 }, current.Keys.OrderBy(id => id));
                Assert.Equal(new byte[] { 0x34, 0x12 }, current[300].SettingValue);
                Assert.Equal(24, current[520].SettingValue.Length);

                ParamSendValue set = new ParamSendValue(2, SettingType.ByteType, new byte[] { 9 });
                // A temporary write changes only the current value; the defaults read still shows
                // 0.
                Assert.True(spci.SetParameter(connection.Context, ref set, false));
                Assert.True(spci.GetAllParameters(connection.Context, false, out current));
                Assert.True(spci.GetAllParameters(connection.Context, true, out defaults));
                Assert.Equal(new byte[] { 9 }, current[2].SettingValue);
                Assert.Equal(new byte[] { 0 }, defaults[2].SettingValue);
            }
        }

        [Fact]
        public void SetParameterIsTemporaryOrPermanent()
        {
            using (Connection connection = new Connection(37, false))
            {
                ParamSendValue value = new ParamSendValue(100, SettingType.WordType, new byte[] { 1, 2 });
                Assert.True(spci.SetParameter(connection.Context, ref value, false));
                Assert.Equal(new byte[] { 1, 2 }, value.SettingValue);
                Assert.Equal(new byte[] { 1, 2 }, connection.Get(100).SettingValue);
                connection.Scanner.PowerCycle();
                // After a power cycle the temporary write is gone, and id 100 is back to 0x10,
                // 0x27, which is 10000 little-endian.
                Assert.Equal(new byte[] { 0x10, 0x27 }, connection.Get(100).SettingValue);

                value = new ParamSendValue(100, SettingType.WordType, new byte[] { 3, 4 });
                // true makes the write permanent, so it survives the next power cycle.
                Assert.True(spci.SetParameter(connection.Context, ref value, true));
                connection.Scanner.PowerCycle();
                Assert.Equal(new byte[] { 3, 4 }, connection.Get(100).SettingValue);
            }
        }

        [Fact]
        public void SetParametersSplitsLongArrays()
        {
            // Unlike most tests this one initializes, and the 100-byte array is longer than the
            // 64-byte maximum packet size that InitializeNegotiatesCapabilities reports.
            using (Connection connection = new Connection(38))
            {
                byte[] adf = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                List<ParamSendValue> list = new List<ParamSendValue>
                {
                    new ParamSendValue(260, SettingType.ByteType, new byte[] { 6 }),
                    new ParamSendValue(800, SettingType.WordType, new byte[] { 7, 8 }),
                    new ParamSendValue(392, SettingType.ArrayType, adf)
                };
                Dictionary<ushort, ParamSendValue> echo;
                // echo holds the values returned for the write, keyed by id; the long array must
                // come back whole.
                Assert.True(spci.SetParameters(connection.Context, list, false, out echo));
                Assert.Equal(new byte[] { 6 }, echo[260].SettingValue);
                Assert.Equal(new byte[] { 7, 8 }, echo[800].SettingValue);
                Assert.Equal(adf, echo[392].SettingValue);
                Assert.Equal(adf, connection.Get(392).SettingValue);

                ParamSendValue value = new ParamSendValue(392, SettingType.ArrayType, adf.Reverse().ToArray());
                // A single long array also goes through SetParameter, and afterwards value holds
                // the reversed bytes.
                Assert.True(spci.SetParameter(connection.Context, ref value, false));
                Assert.Equal(adf.Reverse(), value.SettingValue);
                Assert.Equal(adf.Reverse(), connection.Get(392).SettingValue);
            }
        }

        [Fact]
        public void SetDefaultsActionRestoresDefaults()
        {
            using (Connection connection = new Connection(40, false))
            {
                ParamSendValue value = new ParamSendValue(600, SettingType.ByteType, new byte[] { 1 });
                // A permanent write of 1 to id 600, whose value is 7 in
                // GetParametersReadsIdsOnSeveralPages.
                Assert.True(spci.SetParameter(connection.Context, ref value, true));

                // SetDefaults takes no extra data, hence null, and it undoes even the permanent
                // write.
                Assert.True(spci.DoAction(connection.Context, ActionOpcodes.SetDefaults, null));
                Assert.Equal(new byte[] { 7 }, connection.Get(600).SettingValue);
            }
        }
    }
}
