namespace ZALRELIN.Models
{
    /// <summary>
    /// Working folders of BaseConfig.
    /// </summary>
    public class WorkingDirectoryConfig
    {
        private readonly string iosCachePath;
        private readonly string defaultIOSRestoreFolder;

        internal WorkingDirectoryConfig(string iosCachePath, string defaultIOSRestoreFolder)
        {
            this.iosCachePath = iosCachePath;
            this.defaultIOSRestoreFolder = defaultIOSRestoreFolder;
        }

        /// <summary>
        /// Folder for temporary copies of backups (ZALRELIN_IOS_CACHE_PATH).
        /// </summary>
        public string iOSCachePath
        {
            get
            {
                return this.iosCachePath;
            }
        }

        /// <summary>
        /// Folder of per-device working backups (ZALRELIN_IOS_RESTORE_FOLDER).
        /// </summary>
        public string DefaultIOSRestoreFolder
        {
            get
            {
                return this.defaultIOSRestoreFolder;
            }
        }
    }
}
