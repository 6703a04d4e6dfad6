/*
 * Drives the library end to end against a scanner on the serial port numbered by the first
 * argument. It opens the device, initializes it to read the capability, runs each query, a
 * temporary write, a full read and the defaults action, and prints each result. The context from
 * OpenDevice is passed to every later call, and InitializeSPCI updates it through ref. Once
 * opening has succeeded, the finally block always closes it.
 */
using System;
using System.Collections.Generic;
using SPCITrans;

namespace Example
{
    /// <summary>
    /// Configures the scanner on COM&lt;N&gt;: dotnet run --project example -- N
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Runs each job of the library once and prints its result
        /// </summary>
        private static int Main(string[] args)
        {
            SpciTrans spci = SpciTrans.Instance();
            SerialCommContext context;
            // int.Parse throws when no argument or a non-number is given, before any port is
            // opened.
            DeviceOpenStatus status = spci.OpenDevice(int.Parse(args[0]), out context);
            Console.WriteLine("OpenDevice: " + status);
            if (status != DeviceOpenStatus.Success)
                return 1;
            try
            {
                bool initialized = spci.InitializeSPCI(ref context);
                Console.WriteLine("InitializeSPCI: " + initialized + " " + context.Capability);
                // Returning here still runs the finally block, so the device is closed.
                if (!initialized)
                    return 1;

                string firmware;
#pragma warning disable CS0618
                Console.WriteLine("GetFirmwareVersion: " + spci.GetFirmwareVersion(context, out firmware) + " " + firmware);
#pragma warning restore CS0618

                ParamSendValue value;
                Console.WriteLine("GetParameter(1): " + spci.GetParameter(context, 1, out value) + " " + value);
                Console.WriteLine("GetParameter(100): " + spci.GetParameter(context, 100, out value) + " " + value);

                value = new ParamSendValue(1, SettingType.ByteType, new byte[] { 2 });
                // The false flag makes the write temporary; value is passed by ref and printed as
                // it comes back.
                Console.WriteLine("SetParameter(1 = 2, temporary): " + spci.SetParameter(context, ref value, false) + " " + value);

                Dictionary<ushort, ParamSendValue> all;
                Console.WriteLine("GetAllParameters: " + spci.GetAllParameters(context, false, out all) + ", " + all.Count + " parameters");

                Console.WriteLine("DoAction(SetDefaults): " + spci.DoAction(context, ActionOpcodes.SetDefaults, null));
            }
            finally
            {
                Console.WriteLine("CloseDevice: " + spci.CloseDevice(context));
            }
            return 0;
        }
    }
}
