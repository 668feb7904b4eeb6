namespace ZALRELIN
{
    /// <summary>
    /// The common task interface: what ExecuteTask, WaitTaskDone and Start hand around.
    /// </summary>
    public interface IAsyncTask
    {
        bool IsCancelled { get; }
    }
}
