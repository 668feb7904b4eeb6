using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// A backup over com.apple.mobilebackup2 into a backup folder (the folder that holds Info.plist, Manifest.db...).
    /// </summary>
    public class BackupTask : BaseBackupTask
    {
        private readonly AppleBackupOptions options;
        private readonly bool bBackupCheck;

        protected BackupTask(AMDevice device, IMutableDirectoryInfo storage, AppleBackupOptions options, SyncCompletedHandler completed,
            object userState, bool bBackupCheck = true)
            : base(device, storage, BackupRestoreMode.Backup, completed, userState)
        {
            this.options = options;
            this.bBackupCheck = bBackupCheck;
        }

        protected override bool OnWork(object workUserState)
        {
            bool success = false;
            try
            {
                if (!this.source.Exists)
                {
                    this.source.Create();
                    this.source.Refresh();
                }
                WritePlist(this.source, "Info.plist", this.GetInfoPList());

                this.backupService = new BackupService(this.device);
                if (!this.backupService.Start())
                {
                    this.ErrorCode = -1;
                    this.ErrorText = "Start " + BackupService.ServiceName + " failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }

                if (!this.backupService.StartBackup(this.options))
                {
                    this.ErrorCode = -1;
                    this.ErrorText = "Send the Backup request failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }

                success = this.MessageLoop(this.backupService);
                if (success && this.bBackupCheck)
                {
                    this.source.Refresh();
                    success = IsBackup(this.source);
                    if (!success)
                    {
                        this.ErrorCode = -1;
                        this.ErrorText = "The backup folder lacks Info.plist, Status.plist, Manifest.plist or the manifest database";
                        Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    }
                }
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
            return success;
        }

        /// <summary>
        /// True when the folder holds a backup: Info.plist, Status.plist, Manifest.plist and Manifest.db or Manifest.mbdb.
        /// </summary>
        internal static bool IsBackup(IMutableDirectoryInfo folder)
        {
            return folder.Exists
                && folder.FileExists("Info.plist")
                && folder.FileExists("Status.plist")
                && folder.FileExists("Manifest.plist")
                && (folder.FileExists(ManifestdbFileName) || folder.FileExists(ManifestmbdbFileName));
        }

        internal static void WritePlist(IMutableDirectoryInfo folder, string name, NSPropertyList plist)
        {
            byte[] data = plist.GetBytes(NSPropertyListFormat.Xml);
            using (Stream stream = folder.GetFile(name).Create())
            {
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
