using System;
using System.IO;
using System.Security.Cryptography;
using ZALRELIN.Common;

namespace ZALRELIN
{
    /// <summary>
    /// A file on the local disk.
    /// </summary>
    public class MutableFileInfo : IMutableFileInfo
    {
        private readonly FileInfo info;

        public MutableFileInfo(string fileName)
        {
            this.info = new FileInfo(MutableDirectoryInfo.ToLocalPath(fileName));
        }

        public string Name
        {
            get { return this.info.Name; }
        }

        public string FullName
        {
            get { return this.info.FullName; }
        }

        public bool Exists
        {
            get
            {
                this.info.Refresh();
                return this.info.Exists;
            }
        }

        public FileSystemType FileType
        {
            get
            {
                if (!this.Exists)
                {
                    return FileSystemType.Unknown;
                }
                return this.info.LinkTarget != null ? FileSystemType.Symlink : FileSystemType.File;
            }
        }

        public DateTime CreationTime
        {
            get { return File.GetCreationTime(this.FullName); }
            set { File.SetCreationTime(this.FullName, value); }
        }

        public DateTime LastWriteTime
        {
            get { return File.GetLastWriteTime(this.FullName); }
            set { File.SetLastWriteTime(this.FullName, value); }
        }

        public DateTime LastAccessTime
        {
            get { return File.GetLastAccessTime(this.FullName); }
            set { File.SetLastAccessTime(this.FullName, value); }
        }

        public long Length
        {
            get { return this.Exists ? this.info.Length : 0; }
        }

        public string Extension
        {
            get { return this.info.Extension.TrimStart('.'); }
        }

        public MutableDirectoryInfo Directory
        {
            get { return new MutableDirectoryInfo(this.info.DirectoryName); }
        }

        IMutableDirectoryInfo IMutableFileInfo.Parent
        {
            get { return this.Directory; }
        }

        public IFileProvider GetProvider()
        {
            return this;
        }

        public Stream OpenRead(FileOptions options)
        {
            return new FileStream(this.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, options);
        }

        public string GetFileName()
        {
            return this.FullName;
        }

        public byte[] ComputeSHA1()
        {
            try
            {
                using (Stream stream = this.OpenRead(FileOptions.SequentialScan))
                {
                    return SHA1.HashData(stream);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Compute SHA1 of " + this.FullName + " failed: ", ex);
                return null;
            }
        }

        public Stream Create()
        {
            return this.Create(FileOptions.None);
        }

        /// <summary>
        /// Opens the file empty for writing, creating its directory when needed.
        /// </summary>
        public Stream Create(FileOptions options)
        {
            System.IO.Directory.CreateDirectory(this.info.DirectoryName);
            return new FileStream(this.FullName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, options);
        }

        public void Delete()
        {
            File.Delete(this.FullName);
        }

        public void SafeDelete()
        {
            try
            {
                this.Delete();
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Delete " + this.FullName + " failed: ", ex);
            }
        }

        public void CopyTo(IMutableFileInfo dest, bool overwrite)
        {
            MutableFileInfo local = dest as MutableFileInfo;
            if (local != null)
            {
                System.IO.Directory.CreateDirectory(local.info.DirectoryName);
                File.Copy(this.FullName, local.FullName, overwrite);
                return;
            }

            if (!overwrite && dest.Exists)
            {
                throw new IOException(dest.FullName + " already exists");
            }
            using (Stream source = this.OpenRead(FileOptions.SequentialScan))
            {
                using (Stream target = dest.Create(FileOptions.SequentialScan))
                {
                    source.CopyTo(target);
                }
            }
            dest.LastWriteTime = this.LastWriteTime;
        }

        /// <summary>
        /// Moves the file to dest, replacing it.
        /// </summary>
        public void MoveTo(IMutableFileInfo dest)
        {
            MutableFileInfo local = dest as MutableFileInfo;
            if (local != null)
            {
                System.IO.Directory.CreateDirectory(local.info.DirectoryName);
                File.Move(this.FullName, local.FullName, true);
                return;
            }

            this.CopyTo(dest, true);
            this.Delete();
        }
    }
}
