namespace ZALRELIN
{
    /// <summary>
    /// The running (parent) task as seen by the code it calls: cancellation, sleeping and child tasks.
    /// </summary>
    public interface IAsyncTaskExecution
    {
        bool IsCancelled { get; }

        bool CanContinue { get; }

        /// <summary>
        /// Milliseconds since the task started.
        /// </summary>
        int WorkingTime { get; }

        void Sleep(int milliseconds);

        bool ExecuteTask(IAsyncTask task);

        bool ExecuteTask(IAsyncTask task, double weight);

        bool WaitTaskDone(IAsyncTask task, int timeout);

        bool WaitTaskDone(IAsyncTask task, int timeout, int weight);

        bool OnStepChanging(string stepName, TaskStep step);
    }
}
