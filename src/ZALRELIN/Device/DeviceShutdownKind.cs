namespace ZALRELIN.Device
{
    /// <summary>
    /// How a device is to be shut down.
    /// </summary>
    public enum DeviceShutdownKind
    {
        Shutdown,
        Restart,
        Recovery,
        SoftReboot
    }
}
