namespace SPCITrans
{
    /// <summary>
    /// Log levels; a message is written when its level is at or below the configured one
    /// </summary>
    internal static class LogLevel
    {
        /// <summary>
        /// Errors
        /// </summary>
        internal const int Error = 1;
        /// <summary>
        /// Every exchange
        /// </summary>
        internal const int Verbose = 2;
    }
}
