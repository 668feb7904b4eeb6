using System.Collections.Generic;
using System.Threading;

namespace ZALRELIN
{
    /// <summary>
    /// Runs the tasks added to it one after another, in order, on a worker thread.
    /// </summary>
    public class SingleAsyncTaskScheduler : IAsyncTaskScheduler
    {
        private readonly Queue<AsyncTask> queue = new Queue<AsyncTask>();
        private AsyncTask current;
        private bool working;

        public void Add(AsyncTask task)
        {
            if (task == null)
            {
                return;
            }

            lock (this.queue)
            {
                this.queue.Enqueue(task);
                if (this.working)
                {
                    return;
                }
                this.working = true;
            }

            Thread thread = new Thread(this.Work);
            thread.IsBackground = true;
            thread.Name = "SingleAsyncTaskScheduler";
            thread.Start();
        }

        /// <summary>
        /// Cancels the running task and every queued one (they still complete, as failed, so nobody waits forever).
        /// </summary>
        public void Clear()
        {
            AsyncTask[] pending;
            AsyncTask runningTask;
            lock (this.queue)
            {
                pending = this.queue.ToArray();
                runningTask = this.current;
            }

            if (runningTask != null)
            {
                runningTask.Cancel();
            }
            foreach (AsyncTask task in pending)
            {
                task.Cancel();
            }
        }

        private void Work()
        {
            while (true)
            {
                AsyncTask task;
                lock (this.queue)
                {
                    if (this.queue.Count == 0)
                    {
                        this.current = null;
                        this.working = false;
                        return;
                    }
                    task = this.queue.Dequeue();
                    this.current = task;
                }
                task.WaitDone();
            }
        }
    }
}
