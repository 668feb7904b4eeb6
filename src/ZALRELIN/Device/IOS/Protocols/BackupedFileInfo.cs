using System;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// The record a backup task keeps of a file it received.
    /// </summary>
    public class BackupedFileInfo
    {
        private readonly BackupFileEventArgs owner;
        private readonly DateTime created = DateTime.Now;

        internal BackupedFileInfo(BackupFileEventArgs owner, string domain)
        {
            this.owner = owner;
            this.Domain = domain;
            this.BackupFileName = owner.BackupFileName;
        }

        public string FileId
        {
            get { return this.owner.FileID; }
        }

        public string Domain { get; private set; }

        /// <summary>
        /// The file's path in the backup folder; follows the device's move requests.
        /// </summary>
        public string BackupFileName { get; set; }

        /// <summary>
        /// True when the file was written somewhere else than its backup path.
        /// </summary>
        public bool Redirected
        {
            get { return this.owner.FileType == BackupFileType.RedirectedFile; }
        }

        public IFileSystemInfo FileInfo
        {
            get { return this.owner.FileInfo; }
        }

        public DateTime LastWriteTime
        {
            get
            {
                IFileSystemInfo info = this.FileInfo;
                if (info != null && info.Exists)
                {
                    return info.LastWriteTime;
                }
                return this.created;
            }
        }

        public long Length { get; set; }
    }
}
