using System;
using System.Text;

namespace SPCITrans
{
    /// <summary>
    /// Enscapsulates a packet by providing fields and supplying utility methods
    /// </summary>
    internal class Packet
    {
        /// <summary>
        /// Length of the CRC bytes
        /// </summary>
        internal const int CRC_LENGTH = 2;
        /// <summary>
        /// Length of the packet header, the bytes before the data
        /// </summary>
        internal const int NON_DATA_LENGTH = 8;

        /// <summary>
        /// Length of the packet in bytes including the header and the data, excluding the CRC bytes
        /// </summary>
        private ushort length;
        /// <summary>
        /// Type of packet header: single or multi
        /// </summary>
        private HeaderTypes headerType;
        /// <summary>
        /// Type of packet : action, image etc
        /// </summary>
        private PacketTypes packetType;
        /// <summary>
        /// Opcode indicating the action to be taken with the contents of this packet.
        /// </summary>
        private byte opcode;
        /// <summary>
        /// Status of the packet
        /// </summary>
        private byte status;
        /// <summary>
        /// Number of packet if this packet is a part of a multi packet header sequence
        /// </summary>
        private ushort packetNumber;
        /// <summary>
        /// Optional data content of the packet
        /// </summary>
        private byte[] dataContent;
        /// <summary>
        /// Packet instance as a byte array
        /// </summary>
        private byte[] packetBytes;

        /// <summary>
        /// Type of packet header: single or multi
        /// </summary>
        internal HeaderTypes HeaderType
        {
            get
            {
                return headerType;
            }
        }

        /// <summary>
        /// Type of packet : action, image etc
        /// </summary>
        internal PacketTypes PacketType
        {
            get
            {
                return packetType;
            }
        }

        /// <summary>
        /// Opcode indicating the action to be taken with the contents of this packet.
        /// </summary>
        internal byte Opcode
        {
            get
            {
                return opcode;
            }
        }

        /// <summary>
        /// Status of the packet
        /// </summary>
        internal byte Status
        {
            get
            {
                return status;
            }
        }

        /// <summary>
        /// Number of packet if this packet is a part of a multi packet header sequence
        /// </summary>
        internal ushort PacketNumber
        {
            get
            {
                return packetNumber;
            }
        }

        /// <summary>
        /// Optional data content of the packet
        /// </summary>
        internal byte[] DataContent
        {
            get
            {
                return dataContent;
            }
        }

        /// <summary>
        /// Packet instance as a byte array
        /// </summary>
        internal byte[] PacketBytes
        {
            get
            {
                // The bytes are built lazily on first access. If ToBytes fails, this stays null.
                if (packetBytes == null)
                {
                    ToBytes();
                }
                return packetBytes;                
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="headerType">Type of packet header: single or multi</param>
        /// <param name="packetType">Type of packet : action, image etc</param>
        /// <param name="opcode">Opcode indicating the action to be taken with the contents of this packet</param>
        /// <param name="status">Status of the packet</param>
        /// <param name="packetNumber">Number of packet if this packet is a part of a multi packet header sequence</param>
        /// <param name="data">Optional data content of the packet</param>
        private Packet(HeaderTypes headerType, PacketTypes packetType, byte opcode, byte status, ushort packetNumber, byte[] data)
        {
            this.headerType = headerType;
            this.packetType = packetType;
            this.opcode = opcode;
            this.status = status;
            this.packetNumber = packetNumber;
            this.dataContent = data;

            int dataLength = 0;
            if (data != null)
                dataLength = data.Length;

            // The stored length counts the 8-byte header and the data but not the 2-byte CRC. For
            // example, 4 data bytes give a length of 12, and PacketBytes then holds 14 bytes. The
            // ushort cast wraps for data longer than 65527 bytes.
            length = (ushort)(NON_DATA_LENGTH + dataLength);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="headerType">Type of packet header: single or multi</param>
        /// <param name="packetType">Type of packet : action, image etc</param>
        /// <param name="opcode">Opcode indicating the action to be taken with the contents of this packet</param>
        /// <param name="status">Status of the packet</param>
        /// <param name="packetNumber">Number of packet if this packet is a part of a multi packet header sequence</param>
        /// <param name="data">Optional data content of the packet</param>
        /// <param name="packetBytes">Packet instance as a byte array</param>
        private Packet(HeaderTypes headerType, PacketTypes packetType, byte opcode, byte status, ushort packetNumber, byte[] data, byte[] packetBytes)
        {
            this.headerType = headerType;
            this.packetType = packetType;
            this.opcode = opcode;
            this.status = status;
            this.packetNumber = packetNumber;
            this.dataContent = data;

            int dataLength = 0;
            if (data != null)
                dataLength = data.Length;

            length = (ushort)(NON_DATA_LENGTH + dataLength);

            // The caller's bytes are copied, so later changes to the receive buffer do not change
            // this packet.
            this.packetBytes = new byte[packetBytes.Length];
            Array.Copy(packetBytes, this.packetBytes, packetBytes.Length);
        }


        /// <summary>
        /// Creates a packet from the given parameters
        /// </summary>
        /// <param name="headerType">Type of packet header: single or multi</param>
        /// <param name="packetType">Type of packet : action, image etc</param>
        /// <param name="opcode">Opcode indicating the action to be taken with the contents of this packet</param>
        /// <param name="status">Status of the packet</param>
        /// <param name="packetNumber">Number of packet if this packet is a part of a multi packet header sequence</param>
        /// <param name="data">Optional data content of the packet</param>
        /// <param name="packet">Packet object created</param>
        /// <returns>Returns true if packet was successfully created, false otherwise</returns>
        internal static bool CreatePacket(HeaderTypes headerType, PacketTypes packetType, byte opcode, byte status, ushort packetNumber, byte[] data, out Packet packet)
        {
            packet = null;

            if (!IsValidOpcode(opcode, packetType))
                return false;

            packet = new Packet(headerType, packetType, opcode, status, packetNumber, data);
            return true;
        }

        /// <summary>
        /// Creates a packet from the given parameters
        /// </summary>
        /// <param name="headerType">Type of packet header: single or multi</param>
        /// <param name="packetType">Type of packet : action, image etc</param>
        /// <param name="opcode">Opcode indicating the action to be taken with the contents of this packet</param>
        /// <param name="status">Status of the packet</param>
        /// <param name="packetNumber">Number of packet if this packet is a part of a multi packet header sequence</param>
        /// <param name="data">Optional data content of the packet</param>
        /// <param name="packet">Packet object created</param>
        /// <returns>Returns true if packet was successfully created, false otherwise</returns>
        internal static bool CreatePacket(HeaderTypes headerType, PacketTypes packetType, byte opcode, StatusType status, ushort packetNumber, byte[] data, out Packet packet)
        {
            packet = null;

            if (!IsValidOpcode(opcode, packetType))
                return false;

            packet = new Packet(headerType, packetType, opcode, (byte)status, packetNumber, data);
            return true;
        }

        /// <summary>
        /// Creates a packet from the given parameters capturing the contents of the packet as a byte array
        /// </summary>
        /// <param name="buffer">Buffer containing the bytes of the packe</param>
        /// <param name="startIndex">Offset to the start of the packet</param>
        /// <param name="count">Number of bytes in this packet</param>
        /// <param name="packet">Out parameter representing the packet</param>
        /// <returns>Returns true if packet was successfully created, false otherwise</returns>
        internal static bool CreatePacket(byte[] buffer, int startIndex, int count, out Packet packet)
        {
            packet = null;
            try
            {
                // Packet layout: length (2 bytes, little-endian), header type, packet type,
                // opcode, status, packet number (2 bytes), then data and the CRC. The CRC is not
                // checked here.
                ushort pktLength = BitConverter.ToUInt16(buffer, startIndex);

                HeaderTypes hdrType;
                if (!IsValidPacketHeader(buffer[startIndex + 2], out hdrType))
                    return false;

                // Only the header bytes at startIndex through startIndex+7 are read directly, so
                // this indexing does not wrap around the ring. The read for the data is the only
                // part that does.
                if (hdrType == HeaderTypes.Single)
                {
                    PacketTypes pktType;
                    if (!IsValidPacketType(buffer[startIndex + 3], out pktType))
                        return false;

                    byte pktOpcode = buffer[startIndex + 4];
                    if (!IsValidOpcode(pktOpcode, pktType))
                        return false;

                    byte status = buffer[startIndex + 5];
                    ushort pktNum = BitConverter.ToUInt16(buffer, startIndex + 6);

                    // Data length is the declared length minus the 8 fixed bytes. A declared
                    // length of 8 or less gives no data and leaves pktData null.
                    int dataLength = pktLength - NON_DATA_LENGTH;
                    byte[] pktData = null;
                    int offset = startIndex + NON_DATA_LENGTH;
                    if (dataLength > 0)
                    {
                        pktData = new byte[dataLength];
                        // The source buffer is treated as a ring that wraps at MAX_RB_INDEX. Data
                        // that would run past the end is copied in two parts: from offset up to
                        // the end, then the rest from index zero.
                        if (offset + dataLength <= SpciTrans.MAX_RB_INDEX)
                        {
                            Array.Copy(buffer, offset, pktData, 0, dataLength);
                        }
                        else
                        {
                            Array.Copy(buffer, offset, pktData, SpciTrans.ZERO_INDEX, (SpciTrans.MAX_RB_INDEX - offset));
                            Array.Copy(buffer, SpciTrans.ZERO_INDEX, pktData, (SpciTrans.MAX_RB_INDEX - offset), dataLength - (SpciTrans.MAX_RB_INDEX - offset));
                        }
                    }

                    packet = new Packet(hdrType, pktType, pktOpcode, status, pktNum, pktData);
                    return true;
                }
                else if (hdrType == HeaderTypes.Multi)
                {
                    // A multi-packet header is kept as raw bytes, with the count bytes taken from
                    // startIndex, and only its status byte is decoded. Its opcode is 0 and its
                    // type is Unknown, so ToBytes refuses to rebuild it and PacketBytes returns
                    // the stored copy.
                    byte[] pktBytes = new byte[count];
                    Array.Copy(buffer, startIndex, pktBytes, 0, count);

                    packet = new Packet(hdrType, PacketTypes.Unknown, 0, buffer[startIndex + 5], 0, null, pktBytes);
                    return true;
                }
                else
                    return false;
            }
            catch (Exception exception)
            {
                SpciTrans.Instance().Log(LogLevel.Error, exception.Message);
                SpciTrans.Instance().Log(LogLevel.Error, exception.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Helper checker method to check if this packet is a NAK
        /// </summary>
        /// <returns>Returns true if this packet is a NAK</returns>
        internal bool IsNak()
        {
            if (headerType == HeaderTypes.Single && packetType == PacketTypes.Handshake && opcode == (byte)HandshakeOpcodes.Nak)
                return true;

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is a ACK
        /// </summary>
        /// <returns>Returns true if this packet is a ACK</returns>
        internal bool IsAck()
        {
            if (headerType == HeaderTypes.Single && packetType == PacketTypes.Handshake && opcode == (byte)HandshakeOpcodes.Ack)
                return true;

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is a capability reply
        /// </summary>
        /// <returns>Returns true if this packet is a capability reply</returns>
        internal bool IsCapabilityReply()
        {
            if (headerType == HeaderTypes.Single && packetType == PacketTypes.Data && opcode == (byte)DataOpcodes.CapReply)
                return true;

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is a reply revision packet
        /// </summary>
        /// <returns>Returns true if this packet is a reply revision packet</returns>
        internal bool IsReplyRevision()
        {
            if (headerType == HeaderTypes.Single && packetType == PacketTypes.Data && opcode == (byte)DataOpcodes.ReplyRevision)
                return true;

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is a parameter send packet
        /// </summary>
        /// <returns>Returns true if this packet is a parameter send packet</returns>
        internal bool IsParamSend()
        {
            if (headerType == HeaderTypes.Single && packetType == PacketTypes.ParamBuffer && opcode == (byte)ParamBufferOpcodes.ParamReply)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is a multi packet header packet
        /// </summary>
        /// <returns>Returns true if this packet is a multi packet header packet</returns>
        internal bool IsMultiPacketHeader()
        {
            if (headerType == HeaderTypes.Multi)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Helper checker method to check if this packet is the last packet in a multi packet header sequence
        /// </summary>
        /// <returns>Returns true if this packet is the last packet in a multi packet header sequence</returns>
        internal bool IsLastMultiPacket()
        {
            // The packet is last unless the NotLastPacket bit is set in the status. This does not
            // look at the header type.
            if ((status & (byte)StatusMasks.NotLastPacket) == (byte)StatusMasks.NotLastPacket)
                return false;

            return true;
        }

        /// <summary>
        /// Checks if a packet should be resent given a NAK reason code
        /// </summary>
        /// <param name="code">NAK reason code</param>
        /// <returns>Returns true is packet should be resent, false otherwise</returns>
        internal static bool ShouldPacketBeResent(NakReasonCodes code)
        {
            // Only a resend request or an inter-character timeout calls for a retransmit. Every
            // other reason code, including ones not listed, does not.
            switch (code)
            {
                case NakReasonCodes.Resend:
                case NakReasonCodes.InterCharacterTimeout:
                    return true;
                case NakReasonCodes.BadContext:
                case NakReasonCodes.InterPacketTimeout:
                case NakReasonCodes.Denied:
                case NakReasonCodes.Cancel:
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks if the given byte value is one of the valid packet header type SingleHeader or MultiPacketHeader
        /// </summary>
        /// <param name="value">Byte value</param>
        /// <returns>Returns true if value represents a valid packet header</returns>
        internal static bool IsValidPacketHeader(byte value)
        {
            HeaderTypes hdrType;
            return IsValidPacketHeader(value, out hdrType);
        }

        /// <summary>
        /// Checks if the given byte value is one of the valid packet header type SingleHeader or MultiPacketHeader
        /// </summary>
        /// <param name="value">Byte value</param>
        /// <param name="header">Out parameter that returns the corresponding value in the enum</param>
        /// <returns>Returns true if value represents a valid packet header</returns>
        internal static bool IsValidPacketHeader(byte value, out HeaderTypes header)
        {
            // On the wire, 1 means a single packet and 2 means a multi-packet header. Every other
            // value is invalid and maps to Unknown.
            bool valid;
            switch (value)
            {
                case 1:
                    valid = true;
                    header = HeaderTypes.Single;
                    break;
                case 2:
                    valid = true;
                    header = HeaderTypes.Multi;
                    break;
                case 0:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 0xa:
		case 0xb:
                case 0xc:
                case 0xd:
                case 0xe:
                case 0xf:
                default:
                    valid = false;
                    header = HeaderTypes.Unknown;
                    break;
            }

            return valid;
        }

        /// <summary>
        /// Checks if the given byte value is one of the valid packet type packets the scanner can generate
        /// </summary>
        /// <param name="value">Byte value</param>
        /// <returns>Returns true if value represents a valid packet</returns>
        internal static bool IsValidScannerResponsePacketType(byte value)
        {
            // This is narrower than IsValidPacketType: the scanner only originates handshake, data,
            // parameter buffer and video packets.
            switch(value)
            {
                case (byte)PacketTypes.Handshake :
                case (byte)PacketTypes.Data :
                case (byte)PacketTypes.ParamBuffer :
                case (byte)PacketTypes.Video :
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if the given byte value is one of the valid packet type packets the client can acknowledge
        /// </summary>
        /// <param name="value">Byte value</param>
        /// <param name="pktType">Out parameter that returns the corresponding value in the enum</param>
        /// <returns>Returns true if value represents a valid packet</returns>
        internal static bool IsValidPacketType(byte value, out PacketTypes pktType)
        {
            bool valid;

            // Types 1 to 5 and 8 are accepted. 6, 7 and 0 are rejected.
            switch (value)
            {
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
		case 8:  //video
                    pktType = (PacketTypes)value;
                    valid = true;
                    break;
                case 0:
                case 6:
                case 7:
                default:
                    pktType = PacketTypes.Unknown;
                    valid = false;
                    break;
            }

            return valid;
        }

        /// <summary>
        /// Checks if the given byte value is valid opcode in the packet category specified
        /// </summary>
        /// <param name="value">Byte value</param>
        /// <param name="pktType">Packet type</param>
        /// <returns>Returns true if value represents a valid opcode</returns>
        internal static bool IsValidOpcode(byte value,  PacketTypes pktType)
        {
            try
            {
                switch (pktType)
                {
                    case PacketTypes.Handshake :
                        // Type.GetType is looked up by name within this assembly, so renaming or
                        // moving an opcode enum makes it return null. IsDefined then throws, which
                        // lands in the catch and returns false. IsDefined also needs the byte
                        // value to match the enum's underlying type, or it throws.
                        return Enum.IsDefined(Type.GetType("SPCITrans.HandshakeOpcodes"), value);
                    case PacketTypes.Action :
                        return Enum.IsDefined(Type.GetType("SPCITrans.ActionOpcodes"), value);
                    case PacketTypes.DataRequest :
                        return Enum.IsDefined(Type.GetType("SPCITrans.DataRequestOpcodes"), value);
                    case PacketTypes.Data :
                        return Enum.IsDefined(Type.GetType("SPCITrans.DataOpcodes"), value);
                    case PacketTypes.Image:
                        return Enum.IsDefined(Type.GetType("SPCITrans.ImageOpcodes"), value);
                    case PacketTypes.Video:
                        return Enum.IsDefined(Type.GetType("SPCITrans.VideoOpcodes"), value);
                    case PacketTypes.ParamBuffer:
                        return Enum.IsDefined(Type.GetType("SPCITrans.ParamBufferOpcodes"), value);
                    default :
                        return false;
                }               
            }
            catch (Exception e)
            {
                SpciTrans.Log(e.Message);
                SpciTrans.Log(e.StackTrace);
                return false;
            } 
        }

        /// <summary>
        /// Write the fields into a byte array after doing the CRC calculations
        /// </summary>
        /// <returns>Returns trus if successful, false otherwise</returns>
        internal bool ToBytes()
        {
            // Opcode 0 is refused, as are unknown header or packet types. This also keeps
            // multi-packet header placeholders from being re-encoded.
            if (headerType == HeaderTypes.Unknown || packetType == PacketTypes.Unknown || opcode == 0)
                return false;

            // The array is length plus 2, and the CRC covers the first length bytes, which are the
            // header and the data.
            packetBytes = new byte[length + Packet.CRC_LENGTH];
            // Multi-byte fields are written low byte first, to match how CreatePacket reads them.
            packetBytes[0] = (byte)(length & 0xFF);
            packetBytes[1] = (byte)(length >> 8);
            packetBytes[2] = (byte)headerType;
            packetBytes[3] = (byte)packetType;
            packetBytes[4] = opcode;
            packetBytes[5] = status;
            packetBytes[6] = (byte)(packetNumber & 0xFF);
            packetBytes[7] = (byte)(packetNumber >> 8);

            if(dataContent != null)
                dataContent.CopyTo(packetBytes, NON_DATA_LENGTH);

            byte[] crcBytes = Crc16Ccitt.ComputeCrcBytes(packetBytes, 0, length);
            // The CRC goes straight after the data, at index length.
            crcBytes.CopyTo(packetBytes, length);

            return true;
        }

        /// <summary>
        /// Gets a String representation of the Packet
        /// </summary>
        /// <returns>Returns the string version</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(20);
            byte[] buffer = PacketBytes;
            int length = buffer.Length;

            sb.Append("Packet as a byte sequence [");
            for (int i = 0; i < length; i++)
            {
                sb.Append(buffer[i]);
                sb.Append(" ");
            }
            sb.Append("]");

            sb.Append("Fields [");
            sb.Append("Header Type = ");
            sb.Append(headerType);
            sb.Append(", Packet Type = ");
            sb.Append(packetType);
            sb.Append(", Opcode = ");
            switch (packetType)
            {
                case PacketTypes.Handshake:
                    sb.Append((HandshakeOpcodes)opcode);
                    break;
                case PacketTypes.Action:
                    sb.Append((ActionOpcodes)opcode);
                    break;
                case PacketTypes.DataRequest:
                    sb.Append((DataRequestOpcodes)opcode);
                    break;
                case PacketTypes.Data:
                    sb.Append((DataOpcodes)opcode);
                    break;
                case PacketTypes.ParamBuffer:
                    sb.Append((ParamBufferOpcodes)opcode);
                    break;
                case PacketTypes.Unknown:
                default:
                    sb.Append(opcode);
                    break;
            }
            sb.Append(", Status = ");
            sb.Append((StatusType)status);
            sb.Append(", Current packet number = ");
            sb.Append(packetNumber);
            sb.Append(", Data content = ");
            if (dataContent != null)
            {
                // A NAK's first data byte is its reason code, so it is shown by name.
                if (packetType == PacketTypes.Handshake && opcode == (byte)HandshakeOpcodes.Nak)
                    sb.Append((NakReasonCodes)dataContent[0]);
                else
                {
                    for (int i = 0; i < dataContent.Length; i++)
                    {
                        sb.Append(dataContent[i]);
                        sb.Append(" ");
                    }
                }

            }
            sb.Append(", CRC = ");
            // The last two bytes of the encoded packet are the CRC.
            for (int i = buffer.Length - CRC_LENGTH; i < buffer.Length; i++)
            {
                sb.Append(buffer[i]);
                sb.Append(" ");
            }
            sb.Append("]");

            return sb.ToString();
        }

    }
}
