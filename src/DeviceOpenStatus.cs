namespace SPCITrans
{
    /// <summary>
    /// Result of <see cref="SpciTrans.OpenDevice"/>
    /// </summary>
    public enum DeviceOpenStatus
    {
        /// <summary>
        /// The connection was obtained
        /// </summary>
        Success,
        /// <summary>
        /// An I/O error occurred while connecting
        /// </summary>
        IOError,
        /// <summary>
        /// The port is held by another application
        /// </summary>
        AccessDenied,
        /// <summary>
        /// An argument was out of range
        /// </summary>
        ArgumentOutofRange,
        /// <summary>
        /// An invalid operation was attempted on the port
        /// </summary>
        InvalidOperation,
        /// <summary>
        /// An invalid parameter was given
        /// </summary>
        InvalidParameter,
        /// <summary>
        /// Any other error
        /// </summary>
        UnknownError
    }
}
