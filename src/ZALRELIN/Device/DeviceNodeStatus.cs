namespace ZALRELIN.Device
{
    /// <summary>
    /// The state of a device node in the host's device manager.
    /// </summary>
    public enum DeviceNodeStatus
    {
        Started,
        WillBeRemoved,
        Reinstall,
        NotConfigured,
        FailedInstall,
        UnsignedDriver,
        DriverFailedLoad
    }
}
