using System;
using System.Text;

namespace SPCITrans
{
    /// <summary>
    /// Encapsulates the information provided by the capability reply response from a scanner
    ///  facilitating calling code to ask the object what capablity is available rather than having to 
    /// process the capability response bytes.
    /// </summary>
    public class CapabilityReply
    {
        /// <summary>
        /// Revision level of the capability reply. Current = 0
        /// </summary>
        internal byte revision;
        /// <summary>
        /// Number of bytes in the capability reply.
        /// </summary>
        internal byte parameterByteCount;
        /// <summary>
        /// Baud rates supported indicated by bit field
        /// </summary>
        internal ushort baudRatesSupported;
        /// <summary>
        /// Miscellaneous serial port parameters.
        /// </summary>
        internal byte miscSerialParams;
        /// <summary>
        /// Size of buffer used by the scanner to receive, compile and decode packets.
        /// </summary>
        internal byte synapseBufferSize;
        /// <summary>
        /// Maximum size of the decoded packet.
        /// </summary>
        internal ushort maxPacketSize;
        /// <summary>
        /// Size of the buffer used by the scanner to store ADF rules.
        /// </summary>
        internal ushort maxAdfRulesBufferSize;
        /// <summary>
        /// Size of an ADF criterion used by scanner, typically 30 bytes.
        /// </summary>
        internal ushort adfCriteriaSize;
        /// <summary>
        /// Size of an ADF action used by the scanner, typically 32 bytes.
        /// </summary>
        internal ushort adfActionSize;
        /// <summary>
        /// Maximum number of packets the scanner is able to accept in scanner revision rev2.0 and homer.
        /// </summary>
        internal ushort maxNumberOfPackets;
        /// <summary>
        /// A set of supported commands the scanner sent in the capability reply.
        /// </summary>
        internal SupportedCommand[] supportedCommands;

        /// <summary>
        /// Backing variable for ToString()
        /// </summary>
        private string toStringValue;

        /// <summary>
        /// Extracts the fields from the given byte buffer and creates an instance of this class
        /// </summary>
        /// <param name="buffer">Byte buffer containing the response fields</param>
        /// <param name="offset">Offset in the given buffer to the first field of the response</param>
        /// <param name="length">Number of bytes in the response</param>
        /// <param name="capReply">Out parameter referring to this object</param>
        /// <returns>Returns true if successful, false otherwise</returns>
        public static bool CreateCapabilityReply(byte[] buffer, int offset, int length, out CapabilityReply capReply)
        {
            // The fixed fields take the first 16 bytes from offset. Nothing here checks that
            // length covers them, so a shorter buffer throws rather than returning false.
            capReply = new CapabilityReply();
            capReply.revision = buffer[offset];
            capReply.parameterByteCount = buffer[offset + 1];
            // Multi-byte fields are read with BitConverter, so they follow the host byte order,
            // which is little-endian on .NET Framework on x86.
            capReply.baudRatesSupported = BitConverter.ToUInt16(buffer, offset + 2);
            capReply.miscSerialParams = buffer[offset + 4];
            capReply.synapseBufferSize = buffer[offset + 5];
            capReply.maxPacketSize = BitConverter.ToUInt16(buffer, offset + 6);
            capReply.maxAdfRulesBufferSize = BitConverter.ToUInt16(buffer, offset + 8);
            capReply.adfCriteriaSize = BitConverter.ToUInt16(buffer, offset + 10);
            capReply.adfActionSize = BitConverter.ToUInt16(buffer, offset + 12);
            capReply.maxNumberOfPackets = BitConverter.ToUInt16(buffer, offset + 14);

            // The command list starts 16 bytes in, after the fixed fields, so its length is the
            // total minus 16. A reply shorter than 16 bytes gives a negative length, which is odd
            // only when the shortfall is odd.
            if (CreateSupportedCommands(buffer, offset + 16, length - 16, out capReply.supportedCommands))
                return true;

            return false;
        }

        /// <summary>
        /// Creates a SupportedCommand[]
        /// </summary>
        /// <param name="buffer">Byte buffer containing the response fields</param>
        /// <param name="offset">Offset in the given buffer to the first field of the response</param>
        /// <param name="length">Number of bytes in the response</param>
        /// <param name="supportedCommands">SupportedCommand[] containing supported commands</param>
        /// <returns>Returns true if successful, false otherwise</returns>
        private static bool CreateSupportedCommands(byte[] buffer, int offset, int length, out SupportedCommand[] supportedCommands)
        {
            supportedCommands = null;

            // Each supported command takes two bytes, a packet type and then an opcode, so an odd
            // length cannot be split into whole entries and is rejected.
            if ((length % 2) != 0)
                return false;

            // For example, a 22-byte reply leaves 6 bytes after the fixed fields, which gives 3
            // commands. Zero remaining bytes gives an empty array, not null.
            int noOfCommands = length / 2;
            supportedCommands = new SupportedCommand[noOfCommands];
            for (int i = 0; i < noOfCommands; i++)
            {
                // SupportedCommand elements are written in place through the array index, which
                // means it is a value type. The packet type byte is cast to the enum without any
                // range check.
                supportedCommands[i].processingType = (PacketTypes)buffer[offset + (i * 2)];
                supportedCommands[i].opcode = buffer[offset + (i * 2) + 1] ;
            }

            return true;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private CapabilityReply()
        {

        }

        /// <summary>
        /// Provides string containing a text version of CapabilityReply
        /// </summary>
        /// <returns>Returns the string</returns>
        public override string ToString()
        {
            // The text is built once and cached. The fields are only set while the factory runs,
            // so the cached string stays in step with them.
            if (toStringValue == null)
            {
                StringBuilder sb = new StringBuilder();

                sb.Append("CapabilityReply [Revision = ");
                sb.Append(revision);
                sb.Append(", Parameter byte count = ");
                sb.Append(parameterByteCount);
                sb.Append(", Baud rates supported = ");
                sb.Append(baudRatesSupported);
                sb.Append(", Miscellaneous serial params = ");
                sb.Append(miscSerialParams);
                sb.Append(", Synapse buffer size = ");
                sb.Append(synapseBufferSize);
                sb.Append(", Maximum packet size = ");
                sb.Append(maxPacketSize);
                sb.Append(", Maximum ADF rules buffer size = ");
                sb.Append(maxAdfRulesBufferSize);
                sb.Append(", ADF criteria size = ");
                sb.Append(adfCriteriaSize);
                sb.Append(", ADF action size = ");
                sb.Append(adfActionSize);
                sb.Append(", Maximum number of packets = ");
                sb.Append(maxNumberOfPackets);

                sb.Append(", Supported commands = ");
                // supportedCommands is never null after a successful create, because the factory
                // only returns true once the array has been built.
                int noOfCommands = supportedCommands.Length;
                for (int i = 0; i < noOfCommands; i++)
                {
                    sb.Append("(");
                    sb.Append(supportedCommands[i].processingType);
                    sb.Append(", ");

                    // Only these packet types have an opcode enum to show a name. Any other type
                    // falls through to the default and prints the raw number.
                    switch (supportedCommands[i].processingType)
                    {
                        case PacketTypes.Handshake:
                            sb.Append((HandshakeOpcodes)(supportedCommands[i].opcode));
                            break;
                        case PacketTypes.Action:
                            sb.Append((ActionOpcodes)(supportedCommands[i].opcode));
                            break;
                        case PacketTypes.DataRequest:
                            sb.Append((DataRequestOpcodes)(supportedCommands[i].opcode));
                            break;
                        case PacketTypes.Data:
                            sb.Append((DataOpcodes)(supportedCommands[i].opcode));
                            break;
                        case PacketTypes.ParamBuffer:
                            sb.Append((ParamBufferOpcodes)(supportedCommands[i].opcode));
                            break;
                        case PacketTypes.Unknown:
                        default:
                            sb.Append(supportedCommands[i].opcode);
                            break;
                    }
                    sb.Append(") ");
                }

                toStringValue = sb.ToString();
            }

            return toStringValue;
        }
    }
}
