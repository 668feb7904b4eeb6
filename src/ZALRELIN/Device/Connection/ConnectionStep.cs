namespace ZALRELIN.Device.Connection
{
    /// <summary>
    /// The steps a connect task reports.
    /// </summary>
    public enum ConnectionStep
    {
        Complete
    }
}
