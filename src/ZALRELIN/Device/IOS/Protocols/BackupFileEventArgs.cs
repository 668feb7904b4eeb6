using System;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// A file the device sends (backup) or asks for (restore).
    /// </summary>
    public class BackupFileEventArgs : EventArgs
    {
        private readonly BackupedFileInfo backupFileInfo;

        public BackupFileEventArgs(string fileId, string domain, string fileName, string backupFileName, string outFileName,
            BackupFileType fileType, IMutableFileInfo fileInfo)
        {
            this.FileID = fileId;
            this.FileName = fileName;
            this.BackupFileName = backupFileName;
            this.OutFileName = outFileName;
            this.FileType = fileType;
            this.FileInfo = fileInfo;
            this.backupFileInfo = new BackupedFileInfo(this, domain);
        }

        /// <summary>
        /// The backup file id (the file's name in the backup folder).
        /// </summary>
        public string FileID { get; private set; }

        /// <summary>
        /// The file's path on the device.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The file's path in the backup folder, as the device names it.
        /// </summary>
        public string BackupFileName { get; private set; }

        /// <summary>
        /// Where the file is written or read, relative to the backup folder.
        /// </summary>
        public string OutFileName { get; set; }

        public BackupFileType FileType { get; set; }

        public bool UseFile { get; set; }

        /// <summary>
        /// Set by a handler to stop the whole task.
        /// </summary>
        public bool Cancel { get; set; }

        public IMutableFileInfo FileInfo { get; set; }

        public BackupedFileInfo BackupFileInfo
        {
            get { return this.backupFileInfo; }
        }
    }
}
