namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    ///     AFC file open modes (wire values).
    /// </summary>
    public enum AFCFileMode
    {
        None = 0,
        // r
        ReadOnly = 1,
        // r+, created when missing
        ReadWrite = 2,
        // w, created or truncated
        WriteNew = 3,
    }
}
