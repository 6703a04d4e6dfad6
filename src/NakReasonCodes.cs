namespace SPCITrans
{
    /// <summary>
    /// Reason for a NAK, sent as its first data byte
    /// </summary>
    internal enum NakReasonCodes : byte
    {
        /// <summary>
        /// The packet was bad, send it again
        /// </summary>
        Resend = 1,
        /// <summary>
        /// Too long a gap between two bytes of a packet
        /// </summary>
        InterCharacterTimeout = 2,
        /// <summary>
        /// The packet does not fit the exchange
        /// </summary>
        BadContext = 3,
        /// <summary>
        /// Too long a gap between two packets
        /// </summary>
        InterPacketTimeout = 4,
        /// <summary>
        /// The request is refused
        /// </summary>
        Denied = 5,
        /// <summary>
        /// The exchange is cancelled
        /// </summary>
        Cancel = 6
    }
}
