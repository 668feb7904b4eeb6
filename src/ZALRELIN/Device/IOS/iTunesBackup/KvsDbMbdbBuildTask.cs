using System.Collections.Generic;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Adds the iTunes Store key-value database (HomeDomain Library/com.apple.itunesstored/kvs.sqlitedb) of a backup
    /// folder to its records, so that a restore of chosen content still carries it.
    /// </summary>
    internal class KvsDbMbdbBuildTask : MbdbBuildTask
    {
        private const string Domain = "HomeDomain";
        private const string RelativePath = "Library/com.apple.itunesstored/kvs.sqlitedb";

        private readonly AMDevice device;
        private readonly bool manifestDB;

        public KvsDbMbdbBuildTask(AMDevice device, Dictionary<string, MBFileRecord> records, IMutableDirectoryInfo source,
            SyncCompletedHandler completed, object userState)
            : base(source, completed, userState)
        {
            this.device = device;
            this.manifestDB = !source.FileExists(BaseBackupTask.ManifestmbdbFileName)
                && (source.FileExists(BaseBackupTask.ManifestdbFileName) || device.Info.ProductVersion.Major >= 10);
            this.SetMbdbRecordProperties(this.manifestDB, records);
        }

        protected override bool OnWork(object workUserState)
        {
            string fileId = BackupService.GetBackupFileId(Domain, RelativePath);
            string localPath = this.GetLocalBackupFilePath(fileId);
            if (!File.Exists(localPath))
            {
                Loger.WriteLine(string.Format("The backup of {0} holds no {1}", this.device.UDID, RelativePath), LogLevel.Info);
                return true;
            }
            this.AddSqliteRecord(Domain, fileId, RelativePath, !this.manifestDB);
            this.AddDir(Domain, RelativePath, new Dictionary<string, string>());
            return true;
        }
    }
}
