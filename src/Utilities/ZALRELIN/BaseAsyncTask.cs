using System;
using System.Threading;
using ZALRELIN.Common;

namespace ZALRELIN
{
    /// <summary>
    /// A task that does no work of its own: it completes when a derived class calls Complete (an event being waited for).
    /// A parent waits for it through ExecuteTask or WaitTaskDone.
    /// </summary>
    public abstract class BaseAsyncTask : IAsyncTask, IDisposable
    {
        private readonly object syncObject = new object();
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        private readonly SyncCompletedHandler completed;
        private readonly object userState;
        private bool isSuccess = true;
        private bool finished;
        private volatile bool cancelled;

        protected BaseAsyncTask(SyncCompletedHandler completed, object userState)
        {
            this.completed = completed;
            this.userState = userState;
        }

        public bool IsCancelled
        {
            get { return this.cancelled; }
        }

        public abstract object Result { get; }

        /// <summary>
        /// The success Complete reports; true until set otherwise, fixed once completed.
        /// </summary>
        protected bool IsSuccess
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.isSuccess;
                }
            }
            set
            {
                lock (this.syncObject)
                {
                    if (!this.finished)
                    {
                        this.isSuccess = value;
                    }
                }
            }
        }

        internal WaitHandle DoneEvent
        {
            get { return this.doneEvent; }
        }

        internal bool Succeeded
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.finished && this.isSuccess;
                }
            }
        }

        /// <summary>
        /// Completes the task (only the first call counts) and calls the completion delegate.
        /// </summary>
        protected void Complete()
        {
            bool success;
            lock (this.syncObject)
            {
                if (this.finished)
                {
                    return;
                }
                this.finished = true;
                success = this.isSuccess;
            }

            SyncCompletedHandler handler = this.completed;
            if (handler != null)
            {
                try
                {
                    handler(this, success, this.userState);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(this.GetType().Name + " completed handler failed: ", ex);
                }
            }
            this.doneEvent.Set();
        }

        /// <summary>
        /// Gives up waiting: completes the task as cancelled and failed, unless it has completed already.
        /// </summary>
        internal void CancelWait()
        {
            lock (this.syncObject)
            {
                if (this.finished)
                {
                    return;
                }
                this.cancelled = true;
                this.isSuccess = false;
            }
            this.Complete();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // a wait nobody follows any more: release whoever still waits on it
                this.CancelWait();
                this.doneEvent.Close();
            }
        }
    }
}
