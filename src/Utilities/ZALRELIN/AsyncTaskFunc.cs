namespace ZALRELIN
{
    /// <summary>
    /// The work of a task made with AsyncTask.NewTask; the result is the task's success.
    /// </summary>
    public delegate bool AsyncTaskFunc<T>(AsyncTask task, T state);
}
