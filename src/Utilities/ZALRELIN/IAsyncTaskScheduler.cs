namespace ZALRELIN
{
    /// <summary>
    /// A channel that runs the tasks added to it.
    /// </summary>
    public interface IAsyncTaskScheduler
    {
        void Add(AsyncTask task);

        void Clear();
    }
}
