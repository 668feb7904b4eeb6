using System;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Restores chosen content of a backup: copies (or, when encrypted, decrypts) the backup into the iTunes temp folder,
    /// rebuilds the copy's manifest with only the chosen content, and restores the copy.
    /// </summary>
    internal class iTunesRestoreTask : AsyncTask
    {
        private readonly IOSUSBConnection connection;
        private readonly string backupDir;
        private readonly string password;
        private readonly CustomContentTypes kind;

        internal iTunesRestoreTask(IOSUSBConnection connection, string backupDir, string password, CustomContentTypes kind,
            SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.connection = connection;
            this.backupDir = backupDir;
            this.password = password;
            this.kind = kind;
        }

        protected override bool OnWork(object workUserState)
        {
            AMDevice device = this.connection.BaseDevice;
            string manifestPlist = Path.Combine(this.backupDir, "Manifest.plist");
            if (!File.Exists(manifestPlist))
            {
                this.ErrorCode = -2;
                this.ErrorText = "Not a backup folder: " + this.backupDir;
                Loger.WriteLine(this.ErrorText, LogLevel.Error);
                return false;
            }
            bool encrypted = NSPropertyList.FromFile(manifestPlist).ContentDict.TryGetValue("IsEncrypted", false);

            string workDir = Path.Combine(iTunesConfig.LocalTempPath, "Restore", device.UDID);
            try
            {
                if (Directory.Exists(workDir))
                {
                    Directory.Delete(workDir, true);
                }
                Directory.CreateDirectory(workDir);

                if (encrypted)
                {
                    iTunesDecryptTask decryptTask = new iTunesDecryptTask(this.password, this.backupDir, workDir, null, null);
                    if (!this.ExecuteTask(decryptTask, 0.3))
                    {
                        this.ErrorCode = decryptTask.ErrorCode;
                        this.ErrorText = string.IsNullOrEmpty(decryptTask.ErrorText) ? "Decrypt the backup failed" : decryptTask.ErrorText;
                        return false;
                    }
                }
                else if (!this.CopyDirectory(this.backupDir, workDir))
                {
                    return false;
                }

                CustomRestoreMbdbBuildTask buildTask = new CustomRestoreMbdbBuildTask(this.connection, workDir, this.kind, null, null);
                if (!this.ExecuteTask(buildTask, 0.1))
                {
                    this.ErrorCode = buildTask.ErrorCode;
                    this.ErrorText = string.IsNullOrEmpty(buildTask.ErrorText) ? "Build the manifest of the chosen content failed" : buildTask.ErrorText;
                    return false;
                }

                // only the chosen content is restored: the rest of the device stays as it is
                AppleRestoreOptions options = AppleRestoreOptions.Default & ~AppleRestoreOptions.RemoveItemsNotRestored;
                RestoreTask restoreTask = new RestoreTask(device, new MutableDirectoryInfo(workDir), encrypted ? null : this.password,
                    options, null, null, true);
                bool restored = this.ExecuteTask(restoreTask, this.RemainWeight);
                this.ErrorCode = restoreTask.ErrorCode;
                this.ErrorText = restoreTask.ErrorText;
                return restored;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(workDir))
                    {
                        Directory.Delete(workDir, true);
                    }
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("Delete restore copy failed: ", ex);
                }
            }
        }

        private bool CopyDirectory(string sourceDir, string destDir)
        {
            foreach (string dir in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(destDir, Path.GetRelativePath(sourceDir, dir)));
            }
            string[] files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                if (this.IsCancelled)
                {
                    return false;
                }
                File.Copy(files[i], Path.Combine(destDir, Path.GetRelativePath(sourceDir, files[i])), true);
                this.OnProgress(30.0 * (i + 1) / files.Length);
            }
            return true;
        }
    }
}
