namespace SPCITrans
{
    /// <summary>
    /// Status byte of a packet: bit 0 marks a resend, bit 1 a permanent change
    /// </summary>
    internal enum StatusType : byte
    {
        /// <summary>
        /// First transmission, temporary change
        /// </summary>
        Default = 0,
        /// <summary>
        /// Resend, temporary change
        /// </summary>
        SubsequentTransTempChange = 1,
        /// <summary>
        /// First transmission, permanent change
        /// </summary>
        FirstTimeTransPermChange = 2,
        /// <summary>
        /// Resend, permanent change
        /// </summary>
        SubsequentTransPermChange = 3
    }

    /// <summary>
    /// Bits of the status byte
    /// </summary>
    internal enum StatusMasks : byte
    {
        /// <summary>
        /// Set on every packet of a multi-packet sequence but the last
        /// </summary>
        NotLastPacket = 4
    }
}
