namespace SPCITrans
{
    /// <summary>
    /// A command the scanner lists in its capability reply
    /// </summary>
    internal struct SupportedCommand
    {
        /// <summary>
        /// Packet type of the command
        /// </summary>
        internal PacketTypes processingType;
        /// <summary>
        /// Opcode of the command
        /// </summary>
        internal byte opcode;
    }
}
