using System;
using System.Diagnostics;
using ZALRELIN.Common;

namespace ZALRELIN.Services
{
    /// <summary>
    /// A task that starts a process (a service program); it succeeds when the process has started.
    /// </summary>
    public class AsyncProcessTask : AsyncTask
    {
        private readonly ProcessStartInfo startInfo;

        // ExecuteWait.None is the only mode: the process is not waited for
        public AsyncProcessTask(ProcessStartInfo startInfo, ExecuteWait wait, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.startInfo = startInfo;
        }

        protected override bool OnWork(object workUserState)
        {
            Loger.WriteLine("Start process: " + this.startInfo.FileName, LogLevel.Info);
            using (Process process = Process.Start(this.startInfo))
            {
                if (process == null)
                {
                    this.ErrorText = "Process not started: " + this.startInfo.FileName;
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }
                Loger.WriteLine(string.Format("Process {0} started, id {1}", this.startInfo.FileName, process.Id), LogLevel.Info);
                return true;
            }
        }
    }
}
