namespace SPCITrans
{
    /// <summary>
    /// Opcode of the packets that request or send parameter settings
    /// </summary>
    internal static class ParamSendResponseOpCodes
    {
        /// <summary>
        /// Parameter settings, or a request for them
        /// </summary>
        internal const byte ParameterData = 2;
    }
}
