namespace ZALRELIN
{
    public enum TaskCompletedStatus
    {
        /// <summary>The step is changing, it has no outcome yet.</summary>
        None,
        Successful,
        Done,
        Warning,
        Error,
        Failed,
    }
}
