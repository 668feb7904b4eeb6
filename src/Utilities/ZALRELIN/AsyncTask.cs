using System;
using System.Threading;
using ZALRELIN.Common;

namespace ZALRELIN
{
    /// <summary>
    /// A task: OnPreExecute then OnWork run on a thread (Start) or on the caller's thread (WaitDone, a parent's ExecuteTask).
    /// OnWork's result is the success; ErrorCode and ErrorText tell why it failed.
    /// </summary>
    public class AsyncTask : IAsyncTask, IAsyncTaskExecution
    {
        [ThreadStatic]
        private static AsyncTask running;

        private readonly object syncObject = new object();
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent cancelEvent = new ManualResetEvent(false);
        private readonly SyncCompletedHandler completed;
        private readonly object userState;
        private volatile bool cancelled;
        private volatile bool finished;
        private bool started;
        private bool success;
        private int startTime;
        private int endTime;
        private double percent;
        private AsyncTask parent;
        private double parentStart;
        private double parentWeight;
        private IAsyncTask runningChild;

        protected AsyncTask()
            : this(null, null, null)
        {
        }

        protected AsyncTask(SyncCompletedHandler completed, object userState)
            : this(null, completed, userState)
        {
        }

        protected AsyncTask(string name, SyncCompletedHandler completed, object userState)
        {
            this.Name = string.IsNullOrEmpty(name) ? this.GetType().Name : name;
            this.ErrorText = string.Empty;
            this.completed = completed;
            this.userState = userState;
        }

        /// <summary>
        /// Raised by OnStepChanging and OnStepChanged, here and in every child task run through ExecuteTask; the sender is the task that reported the step.
        /// </summary>
        public event EventHandler<IAsyncTaskStepEventArgs> StepChanged;

        public static AsyncTask NewTask<T>(string name, AsyncTaskFunc<T> func, T state, SyncCompletedHandler completed, object userState)
        {
            return new FuncTask<T>(name, func, state, completed, userState);
        }

        public static AsyncTask NewTask(string name, AsyncTaskFunc<object> func, object state, SyncCompletedHandler completed, object userState)
        {
            return new FuncTask<object>(name, func, state, completed, userState);
        }

        /// <summary>
        /// Sleeps; inside a task it wakes up early when that task is cancelled.
        /// </summary>
        public static void ThreadSleep(int milliseconds)
        {
            AsyncTask task = running;
            if (task != null)
            {
                task.Sleep(milliseconds);
            }
            else
            {
                Thread.Sleep(Math.Max(0, milliseconds));
            }
        }

        /// <summary>
        /// Whether the task running on the current thread is cancelled.
        /// </summary>
        public static bool RunningIsCancelled
        {
            get
            {
                AsyncTask task = running;
                return task != null && task.IsCancelled;
            }
        }

        public string Name { get; protected set; }

        public int ErrorCode { get; protected set; }

        public string ErrorText { get; protected set; }

        public bool IsCancelled
        {
            get { return this.cancelled; }
        }

        public bool CanContinue
        {
            get { return !this.cancelled && !this.finished; }
        }

        public int WorkingTime
        {
            get
            {
                lock (this.syncObject)
                {
                    if (!this.started)
                    {
                        return 0;
                    }
                    return unchecked((this.finished ? this.endTime : Environment.TickCount) - this.startTime);
                }
            }
        }

        protected double LastPercent
        {
            get { return this.percent; }
        }

        protected double RemainingProgressPercentage
        {
            get { return 100 - this.percent; }
        }

        protected double RemainWeight
        {
            get { return this.RemainingProgressPercentage / 100; }
        }

        /// <summary>
        /// Starts the task on a new thread (once).
        /// </summary>
        public IAsyncTask Start()
        {
            if (this.Begin())
            {
                Thread thread = new Thread(this.Run);
                thread.IsBackground = true;
                thread.Name = this.Name;
                thread.Start();
            }
            return this;
        }

        /// <summary>
        /// Starts the task on a new thread (not with ExpectTaskState.Created); with ExpectTaskState.Completed returns only when it has finished.
        /// </summary>
        public IAsyncTask Start(ExpectTaskState taskState)
        {
            if (taskState == ExpectTaskState.Created)
            {
                return this;
            }
            this.Start();
            if (taskState == ExpectTaskState.Completed)
            {
                this.doneEvent.WaitOne();
            }
            return this;
        }

        public void StartInThread()
        {
            this.Start();
        }

        /// <summary>
        /// Runs the task on this thread if nobody started it, otherwise waits until it has finished; returns its success.
        /// </summary>
        public bool WaitDone()
        {
            if (this.Begin())
            {
                this.Run();
            }
            else
            {
                this.doneEvent.WaitOne();
            }
            return this.success;
        }

        /// <summary>
        /// Asks the task and the child it runs to stop; the work checks IsCancelled/CanContinue.
        /// </summary>
        public virtual void Cancel()
        {
            IAsyncTask child;
            lock (this.syncObject)
            {
                this.cancelled = true;
                child = this.runningChild;
            }
            this.cancelEvent.Set();
            CancelTask(child);
        }

        /// <summary>
        /// Cancels the whole tree this task runs in, from its topmost parent down.
        /// </summary>
        protected void CancelAll()
        {
            AsyncTask root = this;
            AsyncTask next;
            while ((next = root.parent) != null)
            {
                root = next;
            }
            root.Cancel();
        }

        /// <summary>
        /// Sleeps, waking up early when the task is cancelled.
        /// </summary>
        public void Sleep(int milliseconds)
        {
            this.cancelEvent.WaitOne(milliseconds == Timeout.Infinite ? Timeout.Infinite : Math.Max(0, milliseconds));
        }

        protected virtual void OnPreExecute()
        {
        }

        protected virtual bool OnWork(object workUserState)
        {
            return true;
        }

        /// <summary>
        /// Sets the progress (0..100) and passes it on, scaled by its weight, to the parent running this task.
        /// </summary>
        protected void OnProgress(double percent)
        {
            if (double.IsNaN(percent) || percent < 0)
            {
                percent = 0;
            }
            else if (percent > 100)
            {
                percent = 100;
            }

            AsyncTask owner;
            double start;
            double weight;
            lock (this.syncObject)
            {
                this.percent = percent;
                owner = this.parent;
                start = this.parentStart;
                weight = this.parentWeight;
            }
            if (owner != null && weight > 0)
            {
                owner.OnProgress(start + percent * weight);
            }
        }

        /// <summary>
        /// Ends the task now with the given success (only the first call counts) and calls the completion delegate.
        /// </summary>
        protected void FireCompleted(bool success)
        {
            lock (this.syncObject)
            {
                if (this.finished)
                {
                    return;
                }
                this.success = success;
                this.endTime = Environment.TickCount;
                this.finished = true;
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
                    Loger.WriteLine("Task " + this.Name + " completed handler failed: ", ex);
                }
            }
            this.doneEvent.Set();
        }

        protected void OnStepChanged(string stepName, object value, TaskCompletedStatus status)
        {
            this.RaiseStep(this, new StepEventArgs(stepName, value, status));
        }

        /// <summary>
        /// Reports a step the task enters; false when the task has been cancelled (a StepChanged handler may cancel it).
        /// </summary>
        public bool OnStepChanging(string stepName, TaskStep step)
        {
            this.RaiseStep(this, new StepEventArgs(stepName, step, TaskCompletedStatus.None));
            return !this.cancelled;
        }

        public bool ExecuteTask(IAsyncTask task)
        {
            return this.ExecuteTask(task, 0);
        }

        /// <summary>
        /// Runs a child task on this thread (an already started one is waited for) and returns its success.
        /// Its progress 0..100 fills weight (0..1) of this task's progress; cancelling this task cancels it.
        /// </summary>
        public bool ExecuteTask(IAsyncTask task, double weight)
        {
            if (task == null)
            {
                return false;
            }

            AsyncTask child = task as AsyncTask;
            BaseAsyncTask waiter = task as BaseAsyncTask;
            if (child == null && waiter == null)
            {
                throw new ArgumentException("Unsupported task type " + task.GetType().FullName, "task");
            }

            double start;
            lock (this.syncObject)
            {
                start = this.percent;
                this.runningChild = task;
            }

            bool result;
            try
            {
                if (this.cancelled)
                {
                    CancelTask(task);
                }

                if (child != null)
                {
                    lock (child.syncObject)
                    {
                        child.parent = this;
                        child.parentStart = start;
                        child.parentWeight = weight;
                    }

                    if (child.Begin())
                    {
                        child.Run();
                        result = child.success;
                    }
                    else
                    {
                        result = this.WaitFor(child.doneEvent, Timeout.Infinite) && child.success;
                    }

                    if (!result && (child.ErrorCode != 0 || !string.IsNullOrEmpty(child.ErrorText)))
                    {
                        this.ErrorCode = child.ErrorCode;
                        this.ErrorText = child.ErrorText;
                    }
                }
                else
                {
                    result = this.WaitFor(waiter.DoneEvent, Timeout.Infinite) && waiter.Succeeded;
                }
            }
            finally
            {
                lock (this.syncObject)
                {
                    this.runningChild = null;
                }
                if (child != null)
                {
                    lock (child.syncObject)
                    {
                        child.parent = null;
                    }
                }
            }

            if (result && weight > 0)
            {
                this.OnProgress(start + 100 * weight);
            }
            return result;
        }

        /// <summary>
        /// ExecuteTask that reports the step: StepChanged with the TaskStep before, with stepValue and the outcome after.
        /// </summary>
        protected bool ExecuteTask(IAsyncTask task, string stepName, TaskStep step, object stepValue, double weight)
        {
            this.OnStepChanging(stepName, step);
            bool result = this.ExecuteTask(task, weight);
            this.OnStepChanged(stepName, stepValue, result ? TaskCompletedStatus.Successful : TaskCompletedStatus.Failed);
            return result;
        }

        public bool WaitTaskDone(IAsyncTask task, int timeout)
        {
            return this.WaitTaskDone(task, timeout, 0);
        }

        /// <summary>
        /// Waits up to timeout ms (-1: no limit) for a task to finish, starting it on its own thread if nobody did;
        /// false on timeout or when this task is cancelled (the awaited task is left running).
        /// </summary>
        public bool WaitTaskDone(IAsyncTask task, int timeout, int weight)
        {
            if (task == null)
            {
                return false;
            }

            double start = this.percent;
            bool result;
            AsyncTask child = task as AsyncTask;
            if (child != null)
            {
                child.Start();
                result = this.WaitFor(child.doneEvent, timeout) && child.success;
            }
            else
            {
                BaseAsyncTask waiter = task as BaseAsyncTask;
                if (waiter == null)
                {
                    throw new ArgumentException("Unsupported task type " + task.GetType().FullName, "task");
                }
                result = this.WaitFor(waiter.DoneEvent, timeout) && waiter.Succeeded;
            }

            if (result && weight > 0)
            {
                this.OnProgress(start + 100.0 * weight);
            }
            return result;
        }

        private bool Begin()
        {
            lock (this.syncObject)
            {
                if (this.started)
                {
                    return false;
                }
                this.started = true;
                this.startTime = Environment.TickCount;
                return true;
            }
        }

        private void Run()
        {
            AsyncTask previous = running;
            running = this;
            bool result = false;
            try
            {
                if (!this.cancelled)
                {
                    this.OnPreExecute();
                    result = this.OnWork(this.userState);
                }
            }
            catch (Exception ex)
            {
                result = false;
                Loger.WriteLine("Task " + this.Name + " failed: ", ex);
                if (string.IsNullOrEmpty(this.ErrorText))
                {
                    this.ErrorText = ex.Message;
                }
            }
            finally
            {
                running = previous;
            }
            this.FireCompleted(result);
        }

        private bool WaitFor(WaitHandle done, int timeout)
        {
            // index 0 wins when both are set
            return WaitHandle.WaitAny(new WaitHandle[] { done, this.cancelEvent }, timeout) == 0;
        }

        private void RaiseStep(object sender, IAsyncTaskStepEventArgs e)
        {
            EventHandler<IAsyncTaskStepEventArgs> handler = this.StepChanged;
            if (handler != null)
            {
                try
                {
                    handler(sender, e);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("Task " + this.Name + " step handler failed: ", ex);
                }
            }

            AsyncTask owner = this.parent;
            if (owner != null)
            {
                owner.RaiseStep(sender, e);
            }
        }

        private static void CancelTask(IAsyncTask task)
        {
            AsyncTask asyncTask = task as AsyncTask;
            if (asyncTask != null)
            {
                asyncTask.Cancel();
                return;
            }

            BaseAsyncTask waiter = task as BaseAsyncTask;
            if (waiter != null)
            {
                waiter.CancelWait();
            }
        }

        private sealed class FuncTask<T> : AsyncTask
        {
            private readonly AsyncTaskFunc<T> func;
            private readonly T state;

            public FuncTask(string name, AsyncTaskFunc<T> func, T state, SyncCompletedHandler completed, object userState)
                : base(name, completed, userState)
            {
                this.func = func;
                this.state = state;
            }

            protected override bool OnWork(object workUserState)
            {
                return this.func(this, this.state);
            }
        }

        private sealed class StepEventArgs : EventArgs, IAsyncTaskStepEventArgs
        {
            public StepEventArgs(string stepName, object value, TaskCompletedStatus status)
            {
                this.StepName = stepName;
                this.Value = value;
                this.Status = status;
            }

            public string StepName { get; private set; }

            public object Value { get; private set; }

            public TaskCompletedStatus Status { get; private set; }
        }
    }
}
