namespace ZALRELIN
{
    /// <summary>
    /// How far AsyncTask.Start(ExpectTaskState) goes before it returns.
    /// </summary>
    public enum ExpectTaskState
    {
        /// <summary>Return as soon as the task runs on its thread.</summary>
        Started,

        /// <summary>Return when the task has finished.</summary>
        Completed,

        /// <summary>Return without starting it: the caller prepares the task, then starts it or calls WaitDone.</summary>
        Created,
    }
}
