namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Results of the native backup tools, and step values of the backup tasks.
    /// </summary>
    public enum BackupErrorCode
    {
        Success = 0,
        Cancel = 1,
        NotEnoughSpace = 2,
        LockScreeniOS13 = 3,
        LockScreeniOS13Complete = 4,
        iOSVersionIsLow = 5
    }
}
