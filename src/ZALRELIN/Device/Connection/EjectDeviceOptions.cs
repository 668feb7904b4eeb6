namespace ZALRELIN.Device.Connection
{
    /// <summary>
    /// How a device is ejected.
    /// </summary>
    public enum EjectDeviceOptions
    {
        Normal
    }
}
