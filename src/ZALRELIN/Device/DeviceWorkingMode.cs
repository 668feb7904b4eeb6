namespace ZALRELIN.Device
{
    /// <summary>
    /// The mode a USB device runs in.
    /// </summary>
    public enum DeviceWorkingMode
    {
        Normal,
        Recovery,
        DFU,
        ADB
    }
}
