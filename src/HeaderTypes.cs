namespace SPCITrans
{
    /// <summary>
    /// Type of packet header, as sent in the third byte of a packet
    /// </summary>
    internal enum HeaderTypes : byte
    {
        /// <summary>
        /// Not a valid header
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// A single packet
        /// </summary>
        Single = 1,
        /// <summary>
        /// A multi-packet header announcing the packets that follow
        /// </summary>
        Multi = 2
    }
}
