namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// A connection to an iOS device.
    /// </summary>
    public interface IIOSDeviceConnection
    {
        IRecoveryModeInfo RecoveryModeInfo { get; }
    }
}
