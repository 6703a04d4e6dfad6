/*
 * Checks the encoding and decoding of setting records. Each single setting survives a round trip,
 * and a list encodes to the sum of its record sizes and decodes into a dictionary keyed by id.
 * Array fragments for one id are merged by their offsets, and a header byte with an out-of-range
 * type or page is refused.
 */
using System.Collections.Generic;
using SPCITrans;
using Xunit;

namespace SPCITrans.Tests
{
    public class ParamSendValueTests
    {
        /// <summary>
        /// Covers one type on each of three pages: a byte on page 0, a word on page 1 and an array
        /// on page 2.
        /// </summary>
        [Theory]
        [InlineData((ushort)5, SettingType.ByteType, SettingPageNumber.Param0To255, new byte[] { 7 })]
        [InlineData((ushort)300, SettingType.WordType, SettingPageNumber.Param256To511, new byte[] { 0x34, 0x12 })]
        [InlineData((ushort)600, SettingType.ArrayType, SettingPageNumber.Page512To767, new byte[] { 1, 2, 3, 4, 5 })]
        public void EncodedSettingDecodesToTheSameSetting(ushort id, SettingType type, SettingPageNumber page, byte[] value)
        {
            byte[] content;
            Assert.True(new ParamSendValue(id, type, value).GenerateContentField(out content));

            ParamSendValue decoded;
            Assert.True(ParamSendValue.CreateParamSendValue(content, 0, content.Length, out decoded));
            Assert.Equal(id, decoded.ParameterId);
            Assert.Equal(type, decoded.Type);
            Assert.Equal(page, decoded.PageNumber);
            // Only the low byte of the id is stored as the setting number and the page carries the
            // rest, so 300 decodes with setting 44.
            Assert.Equal((byte)(id % 256), decoded.SettingNumber);
            Assert.Equal(value, decoded.SettingValue);
        }

        [Fact]
        public void EncodedListDecodesToAllItsSettings()
        {
            List<ParamSendValue> list = new List<ParamSendValue>
            {
                new ParamSendValue(1, SettingType.ByteType, new byte[] { 9 }),
                new ParamSendValue(800, SettingType.WordType, new byte[] { 1, 2 }),
                new ParamSendValue(392, SettingType.ArrayType, new byte[] { 3, 4, 5 })
            };
            byte[] content;
            Assert.True(ParamSendValue.GenerateContentField(list, out content));
            // A byte record takes 3 bytes (header, setting, value), a word takes 4, and the array
            // takes 6 header bytes plus its 3 elements.
            Assert.Equal(3 + 4 + 9, content.Length);

            Dictionary<ushort, ParamSendValue> decoded = new Dictionary<ushort, ParamSendValue>();
            Assert.True(ParamSendValue.CreateParamSendValues(content, 0, content.Length, ref decoded));
            Assert.Equal(new byte[] { 9 }, decoded[1].SettingValue);
            Assert.Equal(new byte[] { 1, 2 }, decoded[800].SettingValue);
            Assert.Equal(new byte[] { 3, 4, 5 }, decoded[392].SettingValue);
        }

        [Fact]
        public void ArrayFragmentsMergeAtTheirOffsets()
        {
            // Id 392 (page 1, setting 136) in two fragments: 3 elements at offset 0, 2 at offset 3.
            byte[] content = { 0x41, 136, 3, 0, 0, 0, 1, 2, 3, 0x41, 136, 2, 0, 3, 0, 4, 5 };
            Dictionary<ushort, ParamSendValue> decoded = new Dictionary<ushort, ParamSendValue>();

            // Each fragment has header byte 0x41 (2 << 5 plus page 1), setting 136, a two-byte
            // little-endian count and offset, then the elements. Counts 3 and 2 at offsets 0 and 3
            // fill five elements.
            Assert.True(ParamSendValue.CreateParamSendValues(content, 0, content.Length, ref decoded));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, decoded[392].SettingValue);
            Assert.Equal(5, decoded[392].ArrayLength);
        }

        [Fact]
        public void TypeOrPageOutOfRangeIsRejected()
        {
            ParamSendValue decoded;
            // 3 << 5 puts a type value of 3 into the header byte, and a header byte of 4 names
            // page 4, outside pages 0 to 3.
            Assert.False(ParamSendValue.CreateParamSendValue(new byte[] { 3 << 5, 1, 0 }, 0, 3, out decoded));
            Assert.False(ParamSendValue.CreateParamSendValue(new byte[] { 4, 1, 0 }, 0, 3, out decoded));
        }
    }
}
