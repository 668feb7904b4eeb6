namespace ZALRELIN.Device.Connection
{
    /// <summary>
    /// How a connection reaches its device.
    /// </summary>
    public enum DeviceConnectionMode
    {
        Normal
    }
}
