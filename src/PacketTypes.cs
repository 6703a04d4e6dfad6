namespace SPCITrans
{
    /// <summary>
    /// Type of packet, as sent in the fourth byte of a packet. The second names are the ones the
    /// sending code uses for the same types.
    /// </summary>
    internal enum PacketTypes : byte
    {
        /// <summary>
        /// Not a valid packet type
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// ACK or NAK
        /// </summary>
        Handshake = 1,
        /// <summary>
        /// An action for the scanner to perform
        /// </summary>
        Action = 2,
        /// <summary>
        /// A request for data
        /// </summary>
        DataRequest = 3,
        /// <summary>
        /// Data sent by the scanner
        /// </summary>
        Data = 4,
        /// <summary>
        /// Parameter settings
        /// </summary>
        ParamBuffer = 5,
        /// <summary>
        /// Image data
        /// </summary>
        Image = 6,
        /// <summary>
        /// Video data
        /// </summary>
        Video = 8,
        /// <summary>
        /// Same as Handshake
        /// </summary>
        NonActionResponse = Handshake,
        /// <summary>
        /// Same as Action
        /// </summary>
        Command = Action,
        /// <summary>
        /// Same as DataRequest
        /// </summary>
        NonActionCommand = DataRequest,
        /// <summary>
        /// Same as ParamBuffer
        /// </summary>
        ParamSend = ParamBuffer
    }
}
