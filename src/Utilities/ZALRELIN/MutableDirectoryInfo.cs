using System;
using System.Collections.Generic;
using System.IO;

namespace ZALRELIN
{
    /// <summary>
    /// A directory on the local disk. Names may be relative paths, with '/' or '\' as separator.
    /// </summary>
    public class MutableDirectoryInfo : IMutableDirectoryInfo
    {
        private readonly DirectoryInfo info;

        public MutableDirectoryInfo(string path)
        {
            this.info = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(ToLocalPath(path))));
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
            get { return this.Exists ? FileSystemType.Directory : FileSystemType.Unknown; }
        }

        public DateTime CreationTime
        {
            get { return Directory.GetCreationTime(this.FullName); }
            set { Directory.SetCreationTime(this.FullName, value); }
        }

        public DateTime LastWriteTime
        {
            get { return Directory.GetLastWriteTime(this.FullName); }
            set { Directory.SetLastWriteTime(this.FullName, value); }
        }

        public DateTime LastAccessTime
        {
            get { return Directory.GetLastAccessTime(this.FullName); }
            set { Directory.SetLastAccessTime(this.FullName, value); }
        }

        public IPathService PathUtils
        {
            get { return UnixPathUtilsBase.Instance; }
        }

        /// <summary>
        /// The parent directory, null for a root.
        /// </summary>
        public MutableDirectoryInfo Parent
        {
            get
            {
                DirectoryInfo parent = this.info.Parent;
                return parent != null ? new MutableDirectoryInfo(parent.FullName) : null;
            }
        }

        IMutableDirectoryInfo IMutableDirectoryInfo.Parent
        {
            get { return this.Parent; }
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
            return new MutableFileInfo(this.GetPath(name));
        }

        IFileInfo IDirectoryInfo.GetFile(string name)
        {
            return this.GetFile(name);
        }

        public IMutableDirectoryInfo GetDirectory(string name)
        {
            return new MutableDirectoryInfo(this.GetPath(name));
        }

        public IFileSystemInfo GetItem(string name)
        {
            string path = this.GetPath(name);
            if (Directory.Exists(path))
            {
                return new MutableDirectoryInfo(path);
            }
            return new MutableFileInfo(path);
        }

        public bool FileExists(string name)
        {
            return File.Exists(this.GetPath(name));
        }

        /// <summary>
        /// The files of this directory, and with SearchContentOptions.AllDirectories its subdirectories too (one level).
        /// </summary>
        public IEnumerable<IFileSystemInfo> GetContents(SearchContentOptions options)
        {
            if (!this.Exists)
            {
                yield break;
            }

            bool withDirectories = (options & SearchContentOptions.AllDirectories) == SearchContentOptions.AllDirectories;
            foreach (FileSystemInfo item in this.info.EnumerateFileSystemInfos())
            {
                if (item is DirectoryInfo)
                {
                    if (withDirectories)
                    {
                        yield return new MutableDirectoryInfo(item.FullName);
                    }
                }
                else
                {
                    yield return new MutableFileInfo(item.FullName);
                }
            }
        }

        public void Create()
        {
            this.info.Create();
        }

        public void Refresh()
        {
            this.info.Refresh();
        }

        public void CreateDirectory(string name)
        {
            Directory.CreateDirectory(this.GetPath(name));
        }

        public void Delete(bool recursive)
        {
            if (this.Exists)
            {
                this.info.Delete(recursive);
            }
        }

        /// <summary>
        /// Moves the directory to dest (which must not exist).
        /// </summary>
        public void MoveTo(IMutableDirectoryInfo dest)
        {
            MutableDirectoryInfo local = dest as MutableDirectoryInfo;
            if (local != null)
            {
                MutableDirectoryInfo destParent = local.Parent;
                if (destParent != null)
                {
                    destParent.Create();
                }
                Directory.Move(this.FullName, local.FullName);
                return;
            }

            this.CopyTo(dest, true);
            this.Delete(true);
        }

        /// <summary>
        /// Copies the directory's content into dest, recursively.
        /// </summary>
        public void CopyTo(IMutableDirectoryInfo dest, bool overwrite)
        {
            if (!dest.Exists)
            {
                dest.Create();
            }
            foreach (FileInfo file in this.info.EnumerateFiles())
            {
                new MutableFileInfo(file.FullName).CopyTo(dest.GetFile(file.Name), overwrite);
            }
            foreach (DirectoryInfo directory in this.info.EnumerateDirectories())
            {
                new MutableDirectoryInfo(directory.FullName).CopyTo(dest.GetDirectory(directory.Name), overwrite);
            }
        }

        internal static string ToLocalPath(string path)
        {
            if (path != null && Path.DirectorySeparatorChar != '\\')
            {
                return path.Replace('\\', Path.DirectorySeparatorChar);
            }
            return path;
        }

        private string GetPath(string name)
        {
            return Path.Combine(this.FullName, ToLocalPath(name));
        }
    }
}
