/*
 * Runs a backup through the native tool library and turns its error code into a task result.
 * OnWork passes the parent of the source folder, the device UDID, a filter and a progress callback
 * that forwards to OnProgress, then stores the code and error text on the task. A Success code
 * counts as done, a cancelled run counts only when the key backup files exist, and a
 * not-enough-space result is also reported as done.
 */
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols{
    internal class BackupToolTask : AsyncTask {
        private const string ManifestmbdbFileName = "Manifest.mbdb";

        private const string ManifestdbFileName = "Manifest.db";

        private const string ManifestPlistName = "Manifest.plist";

        private const string StatusPlistName = "Status.plist";

        private AMDevice device;

        private IMutableDirectoryInfo source;

        private filter BackupFilesFilter;

        public BackupToolTask(AMDevice device, IMutableDirectoryInfo source, filter BackupFilesFilter, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate) {
            this.device = device;
            this.source = source;
            this.BackupFilesFilter = BackupFilesFilter;
        }

        /// <summary>
        /// The native backup is told to stop before the base task is cancelled.
        /// </summary>
        public override void Cancel() {
            ThirdTools.cancelBackUp();
            base.Cancel();
        }

        protected override bool OnWork(object userstate) {
            bool ret = false;

            Loger.WriteLine("Start third backup", LogLevel.IOS_TOOLS_DEVICE_CONN);

            string errorText = string.Empty;
            base.ErrorCode = ThirdTools.doBackup(source.Parent.FullName, device.UDID, 0, BackupFilesFilter, BackupProgress, ref errorText);
            this.ErrorText = errorText;

            Loger.WriteLine(string.Format("Third Backup result is: {0}, Error Text is: {1}", base.ErrorCode, this.ErrorText), LogLevel.IOS_TOOLS_DEVICE_CONN);

            // Refreshing lets the file checks below see what the native call wrote.
            source.Refresh();
            if (base.ErrorCode == (int)BackupErrorCode.Success)
                ret = true;
            if (base.ErrorCode == (int)BackupErrorCode.Cancel) {
                // A cancelled backup still counts as usable when Status.plist, Manifest.plist and
                // either manifest database exist in the source folder itself, not in the parent
                // passed to the native call.
                ret = source.FileExists(StatusPlistName)
                    && source.FileExists(ManifestPlistName)
                    && (source.FileExists(ManifestdbFileName) || source.FileExists(ManifestmbdbFileName));
            }
            if (base.ErrorCode == (int)BackupErrorCode.NotEnoughSpace) {
                Loger.WriteLine("Backup up to mobile hard disk, set it successfully, and then repair ", LogLevel.IOS_TOOLS_DEVICE_CONN);
                ret = true;
            }
            return ret;
        }

        private void BackupProgress(double progress) {
            base.OnProgress(progress);
        }
    }
}
