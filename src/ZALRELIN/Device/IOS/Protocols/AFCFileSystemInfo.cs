namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using ZALRELIN;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     An item on the device's AFC file system. Its info (the AFC file-info dictionary) is read on first use.
    /// </summary>
    public class AFCFileSystemInfo : IFileSystemInfo
    {
        protected readonly AFCFileService service;
        private readonly string path;
        private NSDictionary info;
        private bool loaded;
        private DateTime creationTime;
        private DateTime lastWriteTime;
        private DateTime lastAccessTime;

        public AFCFileSystemInfo(AFCFileService service, string path)
        {
            this.service = service;
            this.path = path;
        }

        public void LoadInfo(NSDictionary info)
        {
            this.info = info;
            this.loaded = true;
            this.creationTime = default(DateTime);
            this.lastWriteTime = default(DateTime);
            if (info != null)
            {
                // st_mtime and st_birthtime are nanoseconds since 1970; AFC reports no access time
                long mtime = info.TryGetValue("st_mtime", (long)0);
                long birthtime = info.TryGetValue("st_birthtime", (long)0);
                if (mtime > 0)
                {
                    this.lastWriteTime = DateTimeUtils.DateTimeFrom1970(mtime / 1e9);
                }
                this.creationTime = birthtime > 0 ? DateTimeUtils.DateTimeFrom1970(birthtime / 1e9) : this.lastWriteTime;
            }
            this.lastAccessTime = this.lastWriteTime;
        }

        protected NSDictionary Info
        {
            get
            {
                this.EnsureLoaded();
                return this.info;
            }
        }

        protected void ResetInfo()
        {
            this.loaded = false;
        }

        private void EnsureLoaded()
        {
            if (!this.loaded)
            {
                NSDictionary dict = null;
                AFCClient client = this.service.Client;
                if (client != null)
                {
                    client.GetFileInfo(this.path, out dict);
                }
                this.LoadInfo(dict);
            }
        }

        public string Name
        {
            get { return System.IO.UnixPath.GetFileName(this.path); }
        }

        public string FullName
        {
            get { return this.path; }
        }

        public bool Exists
        {
            get { return this.Info != null; }
        }

        public FileSystemType FileType
        {
            get
            {
                NSDictionary dict = this.Info;
                switch (dict != null ? dict.TryGetValue("st_ifmt", string.Empty) : string.Empty)
                {
                    case "S_IFDIR":
                        return FileSystemType.Directory;
                    case "S_IFREG":
                        return FileSystemType.File;
                    case "S_IFLNK":
                        return FileSystemType.Link;
                    default:
                        return FileSystemType.Unknown;
                }
            }
        }

        public DateTime CreationTime
        {
            get
            {
                this.EnsureLoaded();
                return this.creationTime;
            }
            set
            {
                // AFC cannot set a creation time: it is kept on this object only
                this.EnsureLoaded();
                this.creationTime = value;
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                this.EnsureLoaded();
                return this.lastWriteTime;
            }
            set
            {
                if (!this.service.SetFileModifyTime(this.path, value))
                {
                    Loger.WriteLine(string.Format("AFC set modification time of {0} failed", this.path), LogLevel.Warning);
                }
                this.EnsureLoaded();
                this.lastWriteTime = value;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                this.EnsureLoaded();
                return this.lastAccessTime;
            }
            set
            {
                // AFC has no access time: it is kept on this object only
                this.EnsureLoaded();
                this.lastAccessTime = value;
            }
        }
    }
}
