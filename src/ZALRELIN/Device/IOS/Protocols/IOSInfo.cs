namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    ///     The base of the iOS device descriptions.
    /// </summary>
    public abstract class IOSInfo
    {
    }
}
