namespace ZALRELIN.Device
{
    /// <summary>
    /// Which tip the host has already dealt with for a connection.
    /// </summary>
    public enum DeviceConnectionTipStatus
    {
        None,
        UnlockIgnored,
        AuthIgnored,
        Occupied,
        Authorized
    }
}
