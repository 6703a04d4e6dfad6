using System;

namespace SPCITrans
{
    /// <summary>
    /// CRC-16/CCITT of a packet: polynomial 0x1021, initial value 0xFFFF, most significant bit
    /// first, no final XOR
    /// </summary>
    internal static class Crc16Ccitt
    {
        /// <summary>
        /// Computes the CRC of count bytes from offset
        /// </summary>
        /// <param name="buffer">Bytes to check</param>
        /// <param name="offset">Index of the first byte</param>
        /// <param name="count">Number of bytes</param>
        /// <returns>Returns the CRC</returns>
        internal static UInt16 ComputeCrc(byte[] buffer, int offset, int count)
        {
            UInt16 crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (UInt16)(buffer[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    else
                        crc = (UInt16)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Computes the CRC of count bytes from offset as two bytes, low byte first
        /// </summary>
        /// <param name="buffer">Bytes to check</param>
        /// <param name="offset">Index of the first byte</param>
        /// <param name="count">Number of bytes</param>
        /// <returns>Returns the two CRC bytes</returns>
        internal static byte[] ComputeCrcBytes(byte[] buffer, int offset, int count)
        {
            UInt16 crc = ComputeCrc(buffer, offset, count);
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
