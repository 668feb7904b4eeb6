using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// A restore of a backup folder over com.apple.mobilebackup2: the device asks for the backup's files
    /// and MessageLoop sends them.
    /// </summary>
    public class RestoreTask : BaseBackupTask
    {
        private readonly string password;
        private readonly AppleRestoreOptions options;
        private readonly bool bCheckRestore;

        public RestoreTask(AMDevice device, IMutableDirectoryInfo source, string password, AppleRestoreOptions options,
            SyncCompletedHandler completed, object userState, bool bCheckRestore)
            : base(device, source, BackupRestoreMode.Restore, completed, userState)
        {
            base.Name = "Restore";
            this.password = password;
            this.options = options;
            this.bCheckRestore = bCheckRestore;
        }

        protected override bool OnWork(object workUserState)
        {
            if (this.bCheckRestore && !BackupTask.IsBackup(this.source))
            {
                this.ErrorCode = (int)AppleBackupErrorCode.NoBackupExists;
                this.ErrorText = "Not a backup folder: " + this.source.FullName;
                Loger.WriteLine(this.ErrorText, LogLevel.Error);
                return false;
            }

            try
            {
                this.backupService = new BackupService(this.device);
                if (!this.backupService.Start())
                {
                    this.ErrorCode = -1;
                    this.ErrorText = "Start " + BackupService.ServiceName + " failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }

                if (!this.backupService.StartRestore(this.options, this.password))
                {
                    this.ErrorCode = -1;
                    this.ErrorText = "Send the Restore request failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }
                return this.MessageLoop(this.backupService);
            }
            finally
            {
                BackupService service = this.backupService;
                this.backupService = null;
                if (service != null)
                {
                    service.Dispose();
                }
            }
        }
    }
}
