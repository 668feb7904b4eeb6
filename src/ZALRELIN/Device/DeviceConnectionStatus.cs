namespace ZALRELIN.Device
{
    /// <summary>
    /// The state of a device connection as a host sees it.
    /// </summary>
    public enum DeviceConnectionStatus
    {
        Unknown,
        NotConnected,
        Initializing,
        Ready,
        Normal,
        PasswordProtected,
        UserDeniedPairing,
        NeedAuth,
        NoModuleDriver
    }
}
