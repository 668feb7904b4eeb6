using System.Collections.Generic;
using System.IO;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Base of the tasks that collect the records of a new manifest for a backup folder.
    /// The records go into the dictionary given by SetMbdbRecordProperties, keyed by file id.
    /// </summary>
    internal abstract class MbdbBuildTask : AsyncTask
    {
        /// <summary>
        /// The backup folder.
        /// </summary>
        protected IMutableDirectoryInfo localsource;

        private bool manifestDB;
        private Dictionary<string, MBFileRecord> records = new Dictionary<string, MBFileRecord>();

        protected MbdbBuildTask(IMutableDirectoryInfo source, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.localsource = source;
        }

        /// <summary>
        /// Sets the manifest kind (Manifest.db when true, with files under "xx/fileId") and the records to add to.
        /// </summary>
        protected void SetMbdbRecordProperties(bool manifestDB, Dictionary<string, MBFileRecord> records)
        {
            this.manifestDB = manifestDB;
            this.records = records;
        }

        /// <summary>
        /// The local path of a backup file: "xx/fileId" in a Manifest.db backup, "fileId" before.
        /// </summary>
        protected string GetLocalBackupFilePath(string fileId)
        {
            string nested = Path.Combine(this.localsource.FullName, fileId.Length > 2 ? fileId.Substring(0, 2) : fileId, fileId);
            if (this.manifestDB || File.Exists(nested))
            {
                return nested;
            }
            return Path.Combine(this.localsource.FullName, fileId);
        }

        /// <summary>
        /// Adds a record for a database file made from the backup file itself (size and, when asked, its SHA-1).
        /// </summary>
        protected void AddSqliteRecord(string domain, string fileId, string relativePath, bool hasDataHash)
        {
            IFileInfo fileInfo = new MutableFileInfo(this.GetLocalBackupFilePath(fileId));
            this.records[fileId] = MBFileRecord.CreateFile(fileInfo, fileId, domain, relativePath, hasDataHash);
        }

        /// <summary>
        /// Adds a record; an existing record of the same file id is replaced only when overwrite is true.
        /// </summary>
        protected void AddFileRecord(MBFileRecord record, bool overwrite)
        {
            if (overwrite || !this.records.ContainsKey(record.Key))
            {
                this.records[record.Key] = record;
            }
        }

        /// <summary>
        /// Adds directory records for relativePath and each of its parents up to the domain root,
        /// except where a record of that file id is already there. Added ids are noted in addedDirs.
        /// </summary>
        protected void AddDir(string domain, string relativePath, Dictionary<string, string> addedDirs)
        {
            string path = relativePath ?? string.Empty;
            while (true)
            {
                string fileId = BackupService.GetBackupFileId(domain, path);
                if (!addedDirs.ContainsKey(fileId) && !this.records.ContainsKey(fileId))
                {
                    this.records[fileId] = MBFileRecord.CreateDir(null, fileId, domain, path);
                    addedDirs[fileId] = path;
                }
                if (path.Length == 0)
                {
                    break;
                }
                int slash = path.LastIndexOf('/');
                path = slash > 0 ? path.Substring(0, slash) : string.Empty;
            }
        }
    }
}
