namespace ZALRELIN
{
    /// <summary>
    /// Called once when a task has finished, with the task, its success and the user state given to it.
    /// </summary>
    public delegate void SyncCompletedHandler(IAsyncTask task, bool success, object userState);
}
