/*
 * Changes or checks the device's backup password through BackupService, working in a per-device
 * folder under the default iOS restore folder. OnWork makes sure Manifest.plist exists there,
 * starts the service, asks it to change the password and then runs the base message loop, whose
 * result becomes the task result. On devices with major version 13 or later it reports a warning
 * step before and after the request. BackupCheckPasswordTask runs the same flow only until it
 * first succeeds for a device, recording that success in the device info.
 */
using ZALRELIN.Device.IOS.Helper;

namespace ZALRELIN.Device.IOS.Protocols{
    using ZALRELIN.Common;

    /// <summary>
    /// 备份密码的任务
    /// </summary>
    public class BackupPasswordTask : BaseBackupTask {
        private string oldPassword;
        private string newPassword;

        public BackupPasswordTask(AMDevice device, string oldPassword, string newPassword, SyncCompletedHandler completed, object userState)
            : base(device, GetWorkDir(device), BackupRestoreMode.ChangePassword, completed, userState) {
            base.Name = "ChangeBackupPassword";
            this.oldPassword = oldPassword;
            this.newPassword = newPassword;
        }

        /// <summary>
        /// Static because it is evaluated in the base constructor call, before the instance exists;
        /// the folder is named after the device UDID.
        /// </summary>
        private static MutableDirectoryInfo GetWorkDir(AMDevice device) {
            return new MutableDirectoryInfo(System.IO.PathUtils.Combine(Configuration.BaseConfig.Instance.WorkingDirectory.DefaultIOSRestoreFolder, device.UDID));
        }

        protected override bool OnWork(object workUserState) {
            bool ret = false;
            using (var service = new BackupService(device)) {
                var manifest_plist_name = "Manifest.plist";
                var manifest_plist_file = base.source.GetFile(manifest_plist_name);
                // A missing Manifest.plist is created from the device's data before the service
                // starts.
                if (!manifest_plist_file.Exists) {
                    using (var mps = manifest_plist_file.Create(System.IO.FileOptions.RandomAccess)) {
                        PListHelper.SavePlistFile(BackupService.GetManifestPlist(device, false), mps);
                    }
                }

                if (service.Start()) {

                    if (device.Info.ProductVersion.Major >= 13) {
                        base.OnStepChanged("DoPassword", BackupErrorCode.LockScreeniOS13, TaskCompletedStatus.Warning);
                    }

                    // ret stays false, and the message loop never runs, if the service fails to
                    // start or rejects the request.
                    if (service.StartChangePassword(oldPassword, newPassword)) {
                        ret = base.MessageLoop(service);
                    }

                    if (device.Info.ProductVersion.Major >= 13) {
                        base.OnStepChanged("DoPasswordComplete", BackupErrorCode.LockScreeniOS13Complete, TaskCompletedStatus.Warning);
                    }
                }
            }
            return ret;
        }
    }

    /// <summary>
    /// 提前检测备份密码
    /// </summary>
    public class BackupCheckPasswordTask : BackupPasswordTask {
        public BackupCheckPasswordTask(AMDevice device, string oldPassword, string newPassword, SyncCompletedHandler completed, object userState)
            : base(device, oldPassword, newPassword, completed, userState) {
            base.Name = "CheckBackupPassword";
        }

        protected override bool OnWork(object workUserState) {
            // An already-checked device returns true at once without contacting it.
            bool ret = device.Info.BackupWillEncryptChecked;
            if (!device.Info.BackupWillEncryptChecked) {
                try {
                    ret = base.OnWork(workUserState);
                } finally {
                    // If base.OnWork throws, ret is still false, so the flag stays unset and the
                    // exception propagates.
                    if (ret) {
                        device.Info.BackupWillEncryptChecked = true;
                    }
                }
            }
            return ret;
        }
    }
}
