namespace ZALRELIN
{
    /// <summary>
    /// A wait event as a task: another thread signals it with FireCompleted.
    /// </summary>
    public class WaitAsyncTask : BaseAsyncTask
    {
        public WaitAsyncTask()
            : base(null, null)
        {
        }

        public void FireCompleted(bool success)
        {
            this.IsSuccess = success;
            this.Complete();
        }

        /// <summary>
        /// Blocks until FireCompleted (or a cancel); returns the success.
        /// </summary>
        public bool WaitDone()
        {
            this.DoneEvent.WaitOne();
            return this.IsSuccess;
        }

        public override object Result
        {
            get { return this.IsSuccess; }
        }
    }
}
