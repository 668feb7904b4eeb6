/*
 * Runs a restore through the native tool library from a backup folder fixed at construction,
 * forwarding progress to OnProgress and succeeding only when the returned code is Success. The
 * copy-backup flag is always sent, and the remove-items flag is added when not everything is
 * restored. The code and error text are stored on the task.
 */
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols{
    internal class RestoreToolTask : AsyncTask {

        private string backupdir;
        private AMDevice device;
        private string password;
        private bool bResotreAll = false;

        public RestoreToolTask(AMDevice device, IMutableDirectoryInfo source, string password, bool bResotreAll,
                               SyncCompletedHandler completed, object userstate)
            : base(completed, userstate) {
            this.backupdir = source.FullName;
            this.device = device;
            this.password = password;
            this.bResotreAll = bResotreAll;
        }

        /// <summary>
        /// Stops the native restore first, then cancels the base task.
        /// </summary>
        public override void Cancel() {
            ThirdTools.cancelRestore();
            base.Cancel();
        }

        protected override bool OnWork(object userstate) {
            Loger.WriteLine("Start third restore", LogLevel.IOS_TOOLS_DEVICE_CONN);

            cmd_flags cmd = cmd_flags.CMD_FLAG_RESTORE_COPY_BACKUP;
            // The flags combine bitwise, so a partial restore sends copy plus remove-items, while
            // a full restore sends copy alone.
            if (!this.bResotreAll)
                cmd |= cmd_flags.CMD_FLAG_RESTORE_REMOVE_ITEMS;

            string errorText = string.Empty;
            base.ErrorCode = ThirdTools.doRestore(backupdir, device.Info.UDID, cmd, password, BackupProgress, ref errorText);
            this.ErrorText = errorText;

            Loger.WriteLine(string.Format("Third Resotre result is: {0}, Error Text is: {1}", base.ErrorCode, this.ErrorText), LogLevel.IOS_TOOLS_DEVICE_CONN);

            return base.ErrorCode == (int)BackupErrorCode.Success;
        }

        private void BackupProgress(double progress) {
            base.OnProgress(progress);
        }
    }
}
