/*
 * Checks how a capability reply is parsed from bytes. A well-formed reply yields its fixed fields
 * and its supported command pairs, and a reply of the wrong length is refused.
 */
using SPCITrans;
using Xunit;

namespace SPCITrans.Tests
{
    public class CapabilityReplyTests
    {
        [Fact]
        public void ReplyGivesFixedFieldsAndSupportedCommands()
        {
            // Sixteen fixed bytes come first, with multi-byte fields little-endian: 2,3 gives 770,
            // 0x40,0x01 gives 320 and 0,4 gives 1024. The pairs 2,1 and 5,2 follow, naming the two
            // supported commands.
            byte[] reply = { 9, 1, 2, 3, 10, 11, 0x40, 0x01, 0, 4, 30, 0, 32, 0, 16, 0, 2, 1, 5, 2 };

            CapabilityReply capability;
            Assert.True(CapabilityReply.CreateCapabilityReply(reply, 0, reply.Length, out capability));
            Assert.Equal("CapabilityReply [Revision = 9, Parameter byte count = 1, Baud rates supported = 770, "
                + "Miscellaneous serial params = 10, Synapse buffer size = 11, Maximum packet size = 320, "
                + "Maximum ADF rules buffer size = 1024, ADF criteria size = 30, ADF action size = 32, "
                + "Maximum number of packets = 16, Supported commands = (Action, CapabilityRequest) (ParamBuffer, ParamReply) ",
                capability.ToString());
        }

        [Fact]
        public void OddCommandBytesAreRejected()
        {
            // Nineteen bytes leave three after the sixteen fixed ones, an odd count that cannot
            // form command pairs.
            byte[] reply = new byte[19];

            CapabilityReply capability;
            Assert.False(CapabilityReply.CreateCapabilityReply(reply, 0, reply.Length, out capability));
        }
    }
}
