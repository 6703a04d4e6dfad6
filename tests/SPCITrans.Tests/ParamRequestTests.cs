/*
 * Checks that a parameter id splits into a page of 256 settings and a setting number within it,
 * and that ids beyond the four pages are refused.
 */
using SPCITrans;
using Xunit;

namespace SPCITrans.Tests
{
    public class ParamRequestTests
    {
        /// <summary>
        /// Page is id / 256 and setting is id % 256: 300 gives page 1, setting 44, and 1023 gives
        /// page 3, setting 255.
        /// </summary>
        [Theory]
        [InlineData((ushort)5, SettingPageNumber.Param0To255, (byte)5)]
        [InlineData((ushort)300, SettingPageNumber.Param256To511, (byte)44)]
        [InlineData((ushort)600, SettingPageNumber.Page512To767, (byte)88)]
        [InlineData((ushort)1023, SettingPageNumber.Page768To1023, (byte)255)]
        public void IdMapsToPageAndSetting(ushort id, SettingPageNumber page, byte setting)
        {
            ParamRequest request;
            Assert.True(ParamRequest.GetParamRequest(id, out request));
            Assert.Equal(page, request.PageNumber);
            Assert.Equal(setting, request.SettingNumber);
        }

        [Fact]
        public void IdOver1023IsInvalid()
        {
            ParamRequest request;
            // 1024 would need a fifth page, so the call fails and still sets the page to Invalid.
            Assert.False(ParamRequest.GetParamRequest(1024, out request));
            Assert.Equal(SettingPageNumber.Invalid, request.PageNumber);
        }
    }
}
