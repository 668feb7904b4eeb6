namespace ZALRELIN.Device
{
    /// <summary>
    /// How far a connection has to get before waiting for it ends.
    /// </summary>
    public enum WaitReadyState
    {
        Exists,
        Paired,
        AllReady,
        WaitMtpReady
    }
}
