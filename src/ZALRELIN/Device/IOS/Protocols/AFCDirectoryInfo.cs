namespace ZALRELIN.Device.IOS.Protocols
{
    using System.Collections.Generic;
    using System.IO;
    using ZALRELIN;

    public class AFCDirectoryInfo : AFCFileSystemInfo, IMutableDirectoryInfo
    {
        public AFCDirectoryInfo(AFCFileService service, string path) : base(service, path)
        {
        }

        public IPathService PathUtils
        {
            get { return this.service.PathUtils; }
        }

        public IMutableDirectoryInfo Parent
        {
            get
            {
                if (string.IsNullOrEmpty(this.FullName) || this.FullName == "/")
                {
                    return null;
                }
                string dir = System.IO.UnixPath.GetDirectoryName(this.FullName);
                return new AFCDirectoryInfo(this.service, string.IsNullOrEmpty(dir) ? "/" : dir);
            }
        }

        public FileSystemType FileSystemType
        {
            get { return FileSystemType.Directory; }
        }

        public bool IsHosted
        {
            get { return false; }
        }

        public IMutableFileInfo GetFile(string name)
        {
            return new AFCFileInfo(this.service, System.IO.UnixPath.Combine(this.FullName, name));
        }

        IFileInfo IDirectoryInfo.GetFile(string name)
        {
            return this.GetFile(name);
        }

        public IMutableDirectoryInfo GetDirectory(string name)
        {
            return new AFCDirectoryInfo(this.service, System.IO.UnixPath.Combine(this.FullName, name));
        }

        public IEnumerable<IFileSystemInfo> GetContents(SearchContentOptions options)
        {
            return this.service.GetFilesInfo(null, this.FullName, FileSystemType.FilesAll, (options & SearchContentOptions.AllDirectories) == SearchContentOptions.AllDirectories);
        }

        public IFileSystemInfo GetItem(string name)
        {
            return this.service.GetItemInfo(System.IO.UnixPath.Combine(this.FullName, name), AFCFileType.Unknown);
        }

        public bool FileExists(string name)
        {
            IFileSystemInfo item = this.GetFile(name);
            return item.Exists && item.FileType != FileSystemType.Directory;
        }

        public void Create()
        {
            this.ResetInfo();
            if (!this.service.CreateDirectory(this.FullName))
            {
                throw new IOException(string.Format("Create directory {0} failed", this.FullName));
            }
        }

        public void Refresh()
        {
            this.ResetInfo();
        }

        public void CreateDirectory(string name)
        {
            string dir = System.IO.UnixPath.Combine(this.FullName, name);
            if (!this.service.CreateDirectory(dir))
            {
                throw new IOException(string.Format("Create directory {0} failed", dir));
            }
        }

        public void Delete(bool recursive)
        {
            this.ResetInfo();
            if (!this.service.DeleteDirectory(this.FullName, recursive))
            {
                throw new IOException(string.Format("Delete directory {0} failed", this.FullName));
            }
        }

        public void MoveTo(IMutableDirectoryInfo dest)
        {
            AFCDirectoryInfo afcDest = dest as AFCDirectoryInfo;
            if (afcDest != null && afcDest.service == this.service)
            {
                afcDest.ResetInfo();
                this.ResetInfo();
                if (!this.service.Move(this.FullName, afcDest.FullName))
                {
                    throw new IOException(string.Format("Move {0} to {1} failed", this.FullName, afcDest.FullName));
                }
                return;
            }

            if (!dest.Exists)
            {
                dest.Create();
            }
            foreach (IFileSystemInfo item in new List<IFileSystemInfo>(this.GetContents(default(SearchContentOptions))))
            {
                AFCDirectoryInfo dir = item as AFCDirectoryInfo;
                AFCFileInfo file = item as AFCFileInfo;
                if (dir != null)
                {
                    dir.MoveTo(dest.GetDirectory(item.Name));
                }
                else if (file != null)
                {
                    file.MoveTo(dest.GetFile(item.Name));
                }
            }
            this.Delete(false);
        }
    }
}
