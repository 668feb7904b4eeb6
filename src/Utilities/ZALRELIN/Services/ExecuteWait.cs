namespace ZALRELIN.Services
{
    /// <summary>
    /// What AsyncProcessTask waits for after starting the process.
    /// </summary>
    public enum ExecuteWait
    {
        /// <summary>Nothing: the task succeeds once the process has started.</summary>
        None,
    }
}
