using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Copies the device's PhotoData/Photos.sqlite over AFC into the iOS cache folder and opens it as a CameraDB.
    /// </summary>
    internal class CameraDBLoadTask : AsyncTask
    {
        private const string PhotosDbPath = "PhotoData/Photos.sqlite";

        private readonly AMDevice device;
        private readonly bool copyJournal;

        /// <param name="copyJournal">also copy the database's -wal and -shm files, so that the copy holds the latest changes</param>
        public CameraDBLoadTask(AMDevice device, bool copyJournal, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.device = device;
            this.copyJournal = copyJournal;
        }

        public CameraDB CameraDB { get; private set; }

        protected override bool OnWork(object workUserState)
        {
            string localDir = System.IO.PathUtils.Combine(BaseConfig.Instance.WorkingDirectory.iOSCachePath, this.device.UDID, "PhotoData");
            Directory.CreateDirectory(localDir);
            string localDb = Path.Combine(localDir, "Photos.sqlite");

            AFCFileService fileService = this.device.FileService;
            if (!fileService.FileExists(PhotosDbPath))
            {
                this.ErrorCode = -1;
                this.ErrorText = "The device has no " + PhotosDbPath;
                Loger.WriteLine(this.ErrorText, LogLevel.Info);
                return false;
            }

            if (!this.Copy(fileService, PhotosDbPath, localDb, 0.8))
            {
                return false;
            }
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                string localFile = localDb + suffix;
                if (File.Exists(localFile))
                {
                    File.Delete(localFile);
                }
                if (this.copyJournal && fileService.FileExists(PhotosDbPath + suffix)
                    && !this.Copy(fileService, PhotosDbPath + suffix, localFile, 0.1))
                {
                    return false;
                }
            }

            this.CameraDB = new CameraDB(localDb);
            return !this.IsCancelled;
        }

        private bool Copy(AFCFileService fileService, string devicePath, string localPath, double weight)
        {
            if (this.ExecuteTask(fileService.GetFileTask(devicePath, localPath, null, null), weight))
            {
                return true;
            }
            this.ErrorCode = -1;
            this.ErrorText = "Copy " + devicePath + " from the device failed";
            Loger.WriteLine(this.ErrorText, LogLevel.Error);
            return false;
        }
    }
}
