namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    ///     AFC status codes as the device reports them (other device codes keep their number);
    ///     BrokenPipe and DaemonNotRunning are raised locally when the service connection fails or is missing.
    /// </summary>
    public enum AFCErrorCode
    {
        Success = 0,
        InvalidArgument = 7,
        NotFound = 8,
        DaemonNotRunning = 11,
        BrokenPipe = 30,
    }
}
