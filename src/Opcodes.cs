namespace SPCITrans
{
    /// <summary>
    /// Opcodes of handshake packets
    /// </summary>
    internal enum HandshakeOpcodes : byte
    {
        /// <summary>
        /// Acknowledge
        /// </summary>
        Ack = 1,
        /// <summary>
        /// Negative acknowledge, the first data byte holds the reason
        /// </summary>
        Nak = 2
    }

    /// <summary>
    /// Opcodes of the handshake packets the host sends
    /// </summary>
    internal enum NonActionResponseOpcodes : byte
    {
        /// <summary>
        /// Acknowledge
        /// </summary>
        Ack = 1,
        /// <summary>
        /// Negative acknowledge, the first data byte holds the reason
        /// </summary>
        Nak = 2
    }

    /// <summary>
    /// Opcodes of action packets
    /// </summary>
    public enum ActionOpcodes : byte
    {
        /// <summary>
        /// Asks the scanner for its capability reply
        /// </summary>
        CapabilityRequest = 1,
        /// <summary>
        /// Restores every parameter to its default value
        /// </summary>
        SetDefaults = 2
    }

    /// <summary>
    /// Opcodes of data request packets
    /// </summary>
    internal enum DataRequestOpcodes : byte
    {
        /// <summary>
        /// Asks for the firmware revision
        /// </summary>
        RevisionRequest = 1,
        /// <summary>
        /// Asks for parameter values
        /// </summary>
        ParameterData = 2
    }

    /// <summary>
    /// Opcodes of the data request packets the host sends
    /// </summary>
    internal enum NonActionCommandOpcodes : byte
    {
        /// <summary>
        /// Asks for the firmware revision
        /// </summary>
        RevisionRequest = 1
    }

    /// <summary>
    /// Opcodes of data packets
    /// </summary>
    internal enum DataOpcodes : byte
    {
        /// <summary>
        /// The capability reply
        /// </summary>
        CapReply = 1,
        /// <summary>
        /// The firmware revision in ASCII
        /// </summary>
        ReplyRevision = 2
    }

    /// <summary>
    /// Opcodes of parameter buffer packets
    /// </summary>
    internal enum ParamBufferOpcodes : byte
    {
        /// <summary>
        /// Parameter settings; the host's parameter sends carry the same value
        /// </summary>
        ParamReply = 2
    }
}
