namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    ///     AFC link kinds (wire values).
    /// </summary>
    public enum AFCLinkType
    {
        None = 0,
        Hard = 1,
        Symbol = 2,
    }
}
