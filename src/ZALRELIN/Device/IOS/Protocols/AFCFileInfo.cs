namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using ZALRELIN;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    public class AFCFileInfo : AFCFileSystemInfo, IMutableFileInfo
    {
        public AFCFileInfo(AFCFileService service, string path) : base(service, path)
        {
        }

        public AFCFileType Type
        {
            get
            {
                NSDictionary dict = this.Info;
                switch (dict != null ? dict.TryGetValue("st_ifmt", string.Empty) : string.Empty)
                {
                    case "S_IFDIR":
                        return AFCFileType.Directory;
                    case "S_IFREG":
                        return AFCFileType.File;
                    case "S_IFLNK":
                        return AFCFileType.Link;
                    case "S_IFBLK":
                        return AFCFileType.BlockDevice;
                    case "S_IFCHR":
                        return AFCFileType.CharDevice;
                    case "S_IFIFO":
                        return AFCFileType.FIFO;
                    case "S_IFSOCK":
                        return AFCFileType.Socket;
                    default:
                        return AFCFileType.Unknown;
                }
            }
        }

        public long Length
        {
            get
            {
                NSDictionary dict = this.Info;
                return dict != null ? dict.TryGetValue("st_size", (long)0) : 0;
            }
        }

        public string Extension
        {
            get { return Path.GetExtension(this.Name).TrimStart('.'); }
        }

        public AFCDirectoryInfo Parent
        {
            get
            {
                string dir = System.IO.UnixPath.GetDirectoryName(this.FullName);
                return new AFCDirectoryInfo(this.service, string.IsNullOrEmpty(dir) ? "/" : dir);
            }
        }

        IMutableDirectoryInfo IMutableFileInfo.Parent
        {
            get { return this.Parent; }
        }

        public IFileProvider GetProvider()
        {
            return this;
        }

        public Stream OpenRead(FileOptions options)
        {
            return this.service.OpenRead(this.FullName);
        }

        public string GetFileName()
        {
            return this.FullName;
        }

        public byte[] ComputeSHA1()
        {
            try
            {
                using (Stream stream = this.service.OpenRead(this.FullName))
                {
                    return SHA1.HashData(stream);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine(string.Format("Compute SHA1 of {0} failed: ", this.FullName), ex);
                return null;
            }
        }

        public Stream Create()
        {
            return this.Create(FileOptions.None);
        }

        public Stream Create(FileOptions options)
        {
            AFCDirectoryInfo parent = this.Parent;
            if (!parent.Exists)
            {
                parent.Create();
            }
            this.ResetInfo();
            return this.service.Create(this.FullName);
        }

        public void Delete()
        {
            if (this.Exists)
            {
                this.ResetInfo();
                if (!this.service.DeleteFile(this.FullName))
                {
                    throw new IOException(string.Format("Delete {0} failed", this.FullName));
                }
            }
        }

        public void SafeDelete()
        {
            try
            {
                this.Delete();
            }
            catch (Exception ex)
            {
                Loger.WriteLine(string.Format("Delete {0} failed: ", this.FullName), ex);
            }
        }

        public void CopyTo(IMutableFileInfo dest, bool overwrite)
        {
            if (!overwrite && dest.Exists)
            {
                throw new IOException(string.Format("{0} already exists", dest.FullName));
            }

            using (Stream source = this.OpenRead(FileOptions.SequentialScan))
            {
                using (Stream target = dest.Create(FileOptions.SequentialScan))
                {
                    source.CopyTo(target);
                }
            }
            if (this.LastWriteTime.CheckIsValidFileTime())
            {
                dest.LastWriteTime = this.LastWriteTime;
            }
        }

        public void MoveTo(IMutableFileInfo dest)
        {
            AFCFileInfo afcDest = dest as AFCFileInfo;
            if (afcDest != null && afcDest.service == this.service)
            {
                afcDest.ResetInfo();
                this.ResetInfo();
                if (!this.service.Move(this.FullName, afcDest.FullName))
                {
                    throw new IOException(string.Format("Move {0} to {1} failed", this.FullName, afcDest.FullName));
                }
            }
            else
            {
                this.CopyTo(dest, true);
                this.Delete();
            }
        }
    }
}
