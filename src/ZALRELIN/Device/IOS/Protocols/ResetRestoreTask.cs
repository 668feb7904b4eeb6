using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Resets the device by restoring an empty backup; the reset kind chooses the restore options.
    /// </summary>
    public class ResetRestoreTask : RestoreTask
    {
        public ResetRestoreTask(AMDevice device, string password, AppleResetOptions options, SyncCompletedHandler completed, object userState)
            : base(device, GetWorkDir(device), password, GetRestoreOptions(options), completed, userState, false)
        {
            base.Name = "Reset";
        }

        private static MutableDirectoryInfo GetWorkDir(AMDevice device)
        {
            return new MutableDirectoryInfo(System.IO.PathUtils.Combine(BaseConfig.Instance.WorkingDirectory.DefaultIOSRestoreFolder, "Reset", device.UDID));
        }

        /// <summary>
        /// With an empty backup: restoring the system files resets the settings, keeping the device's settings keeps them,
        /// and removing what is not restored erases the content.
        /// </summary>
        private static AppleRestoreOptions GetRestoreOptions(AppleResetOptions options)
        {
            AppleRestoreOptions restore = AppleRestoreOptions.RestoreShouldReboot | AppleRestoreOptions.RestoreDontCopyBackup | AppleRestoreOptions.RestoreSystemFiles;
            switch (options)
            {
                case AppleResetOptions.EraseAllContentAndSettings:
                    restore |= AppleRestoreOptions.RemoveItemsNotRestored;
                    break;
                case AppleResetOptions.NetworkSettings:
                    restore |= AppleRestoreOptions.RestorePreserveSettings;
                    break;
            }
            return restore;
        }

        protected override bool OnWork(object workUserState)
        {
            if (!this.BuildEmptyBackup())
            {
                return false;
            }
            return base.OnWork(workUserState);
        }

        private bool BuildEmptyBackup()
        {
            if (this.source.Exists)
            {
                this.source.Delete(true);
            }
            this.source.Create();
            this.source.Refresh();

            BackupTask.WritePlist(this.source, "Info.plist", this.GetInfoPList());
            BackupTask.WritePlist(this.source, "Status.plist", this.GetBackupEmptyStatusPList());
            using (Stream stream = this.source.GetFile("Manifest.plist").Create())
            {
                PListHelper.SavePlistFile(BackupService.GetManifestPlist(this.device, false), stream);
            }

            IMutableFileInfo manifest = BackupManifestDB.GetManifestFileInfo(this.device, this.source, true);
            if (!this.ExecuteTask(MbdbFileBuildTask.GetBuildTask(this.device, manifest, true), 0.05))
            {
                this.ErrorCode = -1;
                this.ErrorText = "Build the empty manifest failed";
                Loger.WriteLine(this.ErrorText, LogLevel.Error);
                return false;
            }
            return true;
        }
    }
}
