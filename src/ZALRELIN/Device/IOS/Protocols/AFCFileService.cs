/*
 * Gives access to the file system of an iOS device through its AFC service. It covers type and
 * metadata queries, file streams, directory listing, deletion, links, renames, timestamps, and
 * queued transfers between local storage and the device. Nearly every operation goes through the
 * Client property. That property reconnects on demand, and each start builds a fresh AFCClient
 * over the service socket. Transfers are AsyncTask subclasses placed on a send channel or a
 * receive channel; each one starts the service if needed, copies one stream into another, carries
 * timestamps across, and deletes a destination it created if the copy fails. Disposal stops the
 * service and clears both channels, and stopping releases the pinned client handle.
 */
namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security.Authentication;
    using ZALRELIN;
    using ZALRELIN.Common;
    using ZALRELIN.Device.Protocols;
    using ZALRELIN.Serialization;

    /// <summary>
    /// Most members read the Client property, so calling almost any of them can start or restart
    /// the service connection as a side effect.
    /// </summary>
    public class AFCFileService : Service, IFileService
    {
        /// <summary>
        /// Base for the queued transfer tasks. It only records the owning service, so that
        /// subclasses can reach the device connection from OnWork.
        /// </summary>
        public class TransferTask : AsyncTask
        {
            private AFCFileService owner;

            public TransferTask(AFCFileService owner, SyncCompletedHandler completed, object userState) : base(completed, userState)
            {
                this.owner = owner;
            }

            public AFCFileService FileService
            {
                get { return this.owner; }
            }
        }

        /// <summary>
        /// Task that copies one device file into a local IFileConsumer, then copies the device
        /// file's timestamps onto the destination when the destination exposes IFileInfo.
        /// </summary>
        private class ReceiveItem : TransferTask
        {
            private string sourcePath;
            protected IFileConsumer destStorage;

            public ReceiveItem(AFCFileService owner, string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState) : base(owner, completed, userState)
            {
                this.sourcePath = sourcePath;
                this.destStorage = destStorage;
            }

            /// <summary>
            /// Hook for choosing where the bytes come from; ReceiveBackupItem overrides it to
            /// prefer a local file over the device path.
            /// </summary>
            protected virtual System.IO.Stream OpenReadSource()
            {
                return this.FileService.OpenRead(sourcePath);
            }

            /// <summary>
            /// Returns false without touching the destination when the service still isn't started
            /// after one Start attempt. An exception from opening, creating or copying propagates
            /// after the finally block has run.
            /// </summary>
            protected override bool OnWork(object workUserState)
            {
                bool result = false;
                bool created = false;
                if (!this.FileService.Started)
                {
                    this.FileService.Start();
                }

                if (this.FileService.Started)
                {
                    try
                    {
                        using (System.IO.Stream sourceStream = this.OpenReadSource())
                        {
                            // The created flag is set only once the destination exists, so the
                            // cleanup in finally never deletes a file this task didn't create.
                            using (System.IO.Stream destinationStream = this.destStorage.Create(FileOptions.SequentialScan))
                            {
                                created = true;
                                // ExecuteTask runs the copy as a child of this task and reports
                                // whether it succeeded; its result decides both the timestamp step
                                // and the cleanup.
                                AsyncTask copytask = StreamUtils.CopyToAsync(sourceStream, destinationStream, IOSBufferConfig.DefaultReadBufferSize);
                                result = base.ExecuteTask(copytask);
                            }
                        }

                        if (result)
                        {
                            IFileInfo destInfo = this.destStorage as IFileInfo;
                            if (destInfo != null)
                            {
                                // This is a second round trip to the device, made only after a
                                // successful copy. Each time is copied separately and only when it
                                // passes CheckIsValidFileTime, so an invalid creation time doesn't
                                // block a valid write time.
                                AFCFileInfo fileinfo = this.FileService.GetFileInfo(this.sourcePath);
                                if (fileinfo != null && fileinfo.Exists)
                                {
                                    if (fileinfo.CreationTime.CheckIsValidFileTime())
                                    {
                                        destInfo.CreationTime = fileinfo.CreationTime;
                                    }

                                    if (fileinfo.LastWriteTime.CheckIsValidFileTime())
                                    {
                                        destInfo.LastWriteTime = fileinfo.LastWriteTime;
                                    }

                                    if (fileinfo.LastAccessTime.CheckIsValidFileTime())
                                    {
                                        destInfo.LastAccessTime = fileinfo.LastAccessTime;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // This runs on failure and on exceptions alike, and removes the partly
                        // written destination. It does so only when the consumer also implements
                        // IMutableFileInfo and reports that it exists.
                        if (!result && created)
                        {
                            IMutableFileInfo destInfo = this.destStorage as IMutableFileInfo;
                            if (destInfo != null && destInfo.Exists)
                            {
                                destInfo.Delete();
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Receive task that reads from a local backup copy when one is present, and otherwise
        /// reads the device path like ReceiveItem.
        /// </summary>
        private class ReceiveBackupItem : ReceiveItem
        {
            private string backupFile;

            public ReceiveBackupItem(AFCFileService owner, string backupFile, string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState) : base(owner, sourcePath, destStorage, completed, userState)
            {
                this.backupFile = backupFile;
            }

            protected override System.IO.Stream OpenReadSource()
            {
                // A null or empty backupFile, or one that doesn't exist on disk, falls through to
                // the device path given as sourcePath.
                if (!string.IsNullOrEmpty(this.backupFile))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(this.backupFile);
                    if (fileInfo.Exists)
                    {
                        return fileInfo.OpenRead();
                    }
                }
                return base.OpenReadSource();
            }
        }

        /// <summary>
        /// Task that uploads an IFileProvider to a device path. It creates the parent directory
        /// first and deletes the device file again if the upload fails.
        /// </summary>
        private class SendItem : TransferTask
        {
            protected IFileProvider source;
            private string destPath;

            public SendItem(AFCFileService owner, string destPath, IFileProvider source, SyncCompletedHandler completed, object userState) : base(owner, completed, userState)
            {
                this.source = source;
                this.destPath = destPath;
            }

            protected override bool OnWork(object workUserState)
            {
                bool result = false;
                bool created = false;

                if (!this.FileService.Started)
                {
                    this.FileService.Start();
                }

                if (this.FileService.Started)
                {
                    try
                    {
                        // The local source is opened before anything is created on the device, so
                        // a failure to open it leaves the device untouched.
                        using (System.IO.Stream sourceStream = this.source.OpenRead(FileOptions.SequentialScan))
                        {
                            // A destination at the top level gives an empty directory name, and
                            // then no directory is created. The result of CreateDirectory isn't
                            // checked, so a parent that already exists doesn't stop the upload.
                            string dirname = System.IO.UnixPath.GetDirectoryName(this.destPath).Replace("\\", "//");
                            if (!string.IsNullOrEmpty(dirname))
                            {
                                this.FileService.CreateDirectory(dirname);
                            }

                            using (IOSFileStream destStream = this.FileService.Create(this.destPath))
                            {
                                created = true;
                                // 分配一块大的Buffer. 尽量在网速块的情况下把数据往设备上推，这样不至于因为网速断或者网速慢而超时
                                int minBufferSize = IOSBufferConfig.DefaultWriteBufferSize;
                                int maxBufferSize = IOSBufferConfig.MaxWriteBufferSize;
                                long length = source.Length;
                                if (length > 0)
                                {
                                    // The buffer grows with the file, is rounded down to a
                                    // multiple of 4096, is capped at MaxWriteBufferSize and is
                                    // never below DefaultWriteBufferSize. For example, with an
                                    // interval of 10, a 100,000,000-byte file gives 10,000,000 /
                                    // 4096 = 2441 blocks, so 9,998,336 bytes before the cap. A
                                    // source of unknown or zero length keeps the default size.
                                    minBufferSize = Math.Max(minBufferSize, Math.Min(maxBufferSize, (int)(length / IOSBufferConfig.BufferInterval / 4096) * 4096));
                                }

                                AsyncTask copytask = StreamUtils.CopyToAsync(sourceStream, destStream, minBufferSize);

                                result = base.ExecuteTask(copytask, 1d);
                                if (result)
                                {
                                    // Despite its name, destInfo here is the local source. Its
                                    // LastWriteTime is applied to the device file, and the outcome
                                    // of that call doesn't change the task's result.
                                    IFileInfo destInfo = this.source as IFileInfo;
                                    if (destInfo != null)
                                    {
                                        this.FileService.SetFileModifyTime(this.destPath, destInfo.LastWriteTime);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // On failure or exception after the device file was created, it is removed
                        // through the service's DeleteFile.
                        if (!result && created)
                        {
                            DeleteDeviceFile(this.destPath);
                        }
                    }
                }
                return result;
            }

            private void DeleteDeviceFile(string fileName)
            {
                this.FileService.DeleteFile(fileName);
            }

            /// <summary>
            /// Gives the shared Unix path helper, because device paths use Unix separators.
            /// </summary>
            public IPathService PathUtils
            {
                get { return UnixPathUtilsBase.Instance; }
            }
        }

        /// <summary>
        /// Device-to-device transfer. The base SendItem reads from an AFCFileInfo for sourcePath,
        /// and when copy is false the source is removed after a successful transfer, which makes
        /// this a move.
        /// </summary>
        private class CopyItem : SendItem
        {
            private string sourcePath;
            private bool copy;

            public CopyItem(AFCFileService owner, string destPath, string sourcePath, bool copy, SyncCompletedHandler completed, object userState) : base(owner, destPath, owner.GetFileInfo(sourcePath), completed, userState)
            {
                this.sourcePath = sourcePath;
                this.copy = copy;
            }

            protected override bool OnWork(object workUserState)
            {
                bool result = false;
                // A separate read stream on the source stays open for the whole base transfer and
                // is disposed before any deletion of the source.
                using (this.FileService.OpenRead(sourcePath))
                {
                    result = base.OnWork(workUserState);
                }
                // For a move, a failed source delete turns the overall result false even though
                // the destination was written.
                if (!copy && result)
                {
                    result &= this.FileService.DeleteFile(sourcePath);
                }
                return result;
            }
        }

        /// <summary>
        /// Replaced by OnStarted on every start, so it holds null until the service has started
        /// once.
        /// </summary>
        private AFCClient client;
        /// <summary>
        /// Zero means no pinned handle exists; it is read and written only under syncObject.
        /// </summary>
        nint afcHandle;
        /// <summary>
        /// Service name passed to the base Service when no other name is given.
        /// </summary>
        public static readonly string ServiceName = "com.apple.afc";

        public AFCFileService(AMDevice device) : this(device, ServiceName)
        {

        }

        /// <summary>
        /// Guards handle allocation, the reconnect check in Client, and the stop/sleep/start retry
        /// in FileExists; Monitor locks are re-entrant, so FileExists can read Client while holding
        /// it.
        /// </summary>
        private object syncObject = new object();
        public AFCFileService(AMDevice device, string serviceName) : base(device, serviceName)
        {

        }

        /// <summary>
        /// The queued transfers are cleared only after the connection has been stopped, and the
        /// base disposal runs last in both the disposing and finalizing paths.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // 仅在销毁对象时执行，否则直接推出
            if (disposing)
            {
                // 关闭服务连接
                this.Stop();

                // 清空发送和接受通道
                this.receiveChannel.Clear();
                this.sendChannel.Clear();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Freeing the pinned handle here means that the next AllocHandle after a restart pins the
        /// new client and not the old one.
        /// </summary>
        protected override void OnStoped()
        {
            // OnStoped会在对象销毁之前被调用
            this.CloseHandle();

            base.OnStoped();
        }

        /// <summary>
        /// Pins the current client lazily and returns the same handle on later calls until
        /// CloseHandle runs. Reading this.Client inside the lock may start the service first.
        /// </summary>
        IntPtr AllocHandle()
        {
            lock (syncObject)
            {
                if (afcHandle == IntPtr.Zero)
                {
                    // A Normal GCHandle keeps the client object alive and lets it be passed around
                    // as a raw pointer until the handle is freed.
                    afcHandle = (IntPtr)GCHandle.Alloc(this.Client, GCHandleType.Normal);
                }
                return afcHandle;
            }
        }

        /// <summary>
        /// Safe to call repeatedly, because after freeing, the field is reset to zero and the next
        /// call finds nothing to free.
        /// </summary>
        void CloseHandle()
        {
            lock (syncObject)
            {
                if (afcHandle != IntPtr.Zero)
                {
                    GCHandle.FromIntPtr(afcHandle).Free();
                    afcHandle = IntPtr.Zero;
                }
            }
        }

        #region Overrides of Service

        protected override void OnStarted()
        {
            // Each start wraps the current socket in a new AFCClient, so an AFCClient obtained
            // before a restart is not the one used afterwards.
            this.client = new AFCClient(this.Socket);
        }

        #endregion

        #region Overrides of IFileManager

        public IOSFileStream Open(string path, AFCFileMode openMode)
        {
            // Only builds the stream object bound to this service; nothing here checks whether the
            // path exists.
            return new IOSFileStream(this, path, openMode);
        }

        public IOSFileStream Open(string path, AFCFileMode openMode, long start, long length)
        {
            return new IOSFileStream(this, path, openMode, start, length);
        }

        public IOSFileStream Open(string path, FileStreamAccess mode, System.IO.FileOptions options)
        {
            // Open maps to ReadOnly, Create to WriteNew and OpenOrCreate to ReadWrite; any other
            // access value leaves AFCFileMode.None.
            AFCFileMode openmode = AFCFileMode.None;
            switch (mode)
            {
                case FileStreamAccess.Open:
                    openmode = AFCFileMode.ReadOnly;
                    break;
                case FileStreamAccess.Create:

                    openmode = AFCFileMode.WriteNew;
                    break;
                case FileStreamAccess.OpenOrCreate:
                    openmode = AFCFileMode.ReadWrite;
                    break;
            }
            return Open(path, openmode);
        }

        public IOSFileStream OpenRead(string path)
        {
            return Open(path, AFCFileMode.ReadOnly);
        }

        public IOSFileStream Create(string path)
        {
            return Open(path, AFCFileMode.WriteNew);
        }

        /// <summary>
        /// Synchronous device-to-device copy. It returns false when the source is missing, or when
        /// the destination exists and overwrite is false; otherwise it returns the copy's outcome.
        /// </summary>
        public bool Copy(string path, string newPath, bool overwrite)
        {
            bool ret = false;
            AFCFileInfo sourceFileInfo = this.GetFileInfo(path);
            if (sourceFileInfo != null && sourceFileInfo.Exists)
            {
                // The source stream is opened before the destination is checked, and the early
                // return inside the using block still disposes it.
                using (IOSFileStream srcStream = this.OpenRead(path))
                {
                    AFCFileInfo destFileInfo = this.GetFileInfo(newPath);
                    if (!overwrite && destFileInfo.Exists)
                    {
                        return false;
                    }
                    // Only the immediate parent is checked and created here.
                    if (!destFileInfo.Parent.Exists)
                    {
                        destFileInfo.Parent.Create();
                    }

                    using (System.IO.Stream destStream = destFileInfo.Create())
                    {
                        // WaitDone blocks the caller until the stream copy finishes and yields its
                        // success flag.
                        ret = StreamUtils.CopyToAsync(srcStream, destStream).WaitDone();
                    }

                    if (ret)
                    {
                        // Of the source's timestamps, only LastWriteTime is carried over, and only
                        // when the copy succeeded.
                        destFileInfo.LastWriteTime = sourceFileInfo.LastWriteTime;
                    }
                }
            }
            return ret;
        }

        public AFCErrorCode GetDeviceInfo(out ZALRELIN.Serialization.NSDictionary infoDict)
        {
            return this.Client.GetDeviceInfo(out infoDict);
        }

        /// <summary>
        /// Raw attribute query used by the type and info helpers; it returns the client's error
        /// code and dictionary without interpreting either.
        /// </summary>
        internal AFCErrorCode GetFileInfoInternal(string path, out ZALRELIN.Serialization.NSDictionary dictInfo)
        {
            return this.Client.GetFileInfo(path, out dictInfo);
        }

        public FileSystemType GetItemType(string path)
        {
            // Only directories, regular files and links have a FileSystemType counterpart; block
            // and character devices, FIFOs, sockets and failed queries all give Unknown.
            FileSystemType fileType = FileSystemType.Unknown;
            switch (this.GetFileType(path))
            {
                case AFCFileType.Directory:
                    fileType = FileSystemType.Directory;
                    break;

                case AFCFileType.File:
                    fileType = FileSystemType.File;
                    break;

                case AFCFileType.Link:
                    fileType = FileSystemType.Link;
                    break;
            }
            return fileType;
        }

        public AFCFileType GetFileType(string path)
        {
            ZALRELIN.Serialization.NSDictionary dictInfo;
            return this.GetFileType(path, out dictInfo);
        }

        public AFCFileType GetFileType(string path, out ZALRELIN.Serialization.NSDictionary dictInfo)
        {
            // The result is Unknown when the query fails, when st_ifmt is missing or empty, or
            // when its string matches none of the cases below; the dictionary is still handed back
            // through the out parameter.
            AFCFileType fileType = AFCFileType.Unknown;
            AFCErrorCode errorCode = this.GetFileInfoInternal(path, out dictInfo);
            if (errorCode == AFCErrorCode.Success)
            {
                string ifmt = dictInfo.TryGetValue("st_ifmt", string.Empty);
                if (!string.IsNullOrEmpty(ifmt))
                {
                    switch (ifmt)
                    {
                        case "S_IFDIR":
                            fileType = AFCFileType.Directory;
                            break;
                        case "S_IFREG":
                            fileType = AFCFileType.File;
                            break;
                        case "S_IFBLK":
                            fileType = AFCFileType.BlockDevice;
                            break;
                        case "S_IFCHR":
                            fileType = AFCFileType.CharDevice;
                            break;
                        case "S_IFIFO":
                            fileType = AFCFileType.FIFO;
                            break;
                        case "S_IFLNK":
                            fileType = AFCFileType.Link;
                            break;
                        case "S_IFMT":
                            fileType = AFCFileType.FileMask;
                            break;
                        case "S_IFSOCK":
                            fileType = AFCFileType.Socket;
                            break;
                    }
                }
            }
            return fileType;
        }

        public AFCFileSystemInfo GetItemInfo(string path, FileSystemType expertType)
        {
            // Directory, File and Link map to their AFC counterparts; every other value becomes
            // Unknown, which later gives the generic info object.
            AFCFileType expertfileType = AFCFileType.Unknown;
            switch (expertType)
            {
                case FileSystemType.Directory:
                    expertfileType = AFCFileType.Directory;
                    break;
                case FileSystemType.File:
                    expertfileType = AFCFileType.File;
                    break;
                case FileSystemType.Link:
                    expertfileType = AFCFileType.Link;
                    break;
            }
            return this.GetItemInfo(path, expertfileType);
        }

        /// <summary>
        /// Never returns null. When the device answers with an st_ifmt value, the item's real type
        /// wins over expertfileType: S_IFDIR gives an AFCDirectoryInfo, and every other value,
        /// links included, gives an AFCFileInfo. Either is filled from the same dictionary so it
        /// costs no second query.
        /// </summary>
        public AFCFileSystemInfo GetItemInfo(string path, AFCFileType expertfileType)
        {
            AFCFileSystemInfo info = null;
            ZALRELIN.Serialization.NSDictionary dictInfo;
            AFCErrorCode errorCode = this.GetFileInfoInternal(path, out dictInfo);
            if (errorCode == AFCErrorCode.Success)
            {
                string ifmt = dictInfo.TryGetValue("st_ifmt", string.Empty);
                if (!string.IsNullOrEmpty(ifmt))
                {
                    if (ifmt == "S_IFDIR")
                    {
                        info = new AFCDirectoryInfo(this, path);
                    }
                    else
                    {
                        info = new AFCFileInfo(this, path);
                    }
                }

                if (info != null)
                {
                    info.LoadInfo(dictInfo);
                    return info;
                }
            }

            // When the device can't describe the path, for example because it doesn't exist yet,
            // the expected type picks an unloaded wrapper. This lets callers build info objects
            // for files or directories they are about to create.
            switch (expertfileType)
            {
                case AFCFileType.File:
                    return new AFCFileInfo(this, path);
                case AFCFileType.Directory:
                    return new AFCDirectoryInfo(this, path);
                default:
                    break;
            }

            return new AFCFileSystemInfo(this, path);
        }

        IMutableFileInfo IFileService.GetFileInfo(string path)
        {
            return this.GetFileInfo(path);
        }

        public AFCFileInfo GetFileInfo(string path)
        {
            // Makes no device query; existence and metadata are resolved later through the
            // returned object.
            return new AFCFileInfo(this, path);
        }

        IMutableDirectoryInfo IFileService.GetDirectoryInfo(string path)
        {
            return this.GetDirectoryInfo(path);
        }

        public AFCDirectoryInfo GetDirectoryInfo(string path)
        {
            return new AFCDirectoryInfo(this, path);
        }

        public int GetChildrenCount(string path)
        {
            ZALRELIN.Serialization.NSDictionary dictInfo;
            AFCErrorCode errorCode = this.GetFileInfoInternal(path, out dictInfo);
            if (errorCode == AFCErrorCode.Success)
            {
                // Returns the st_nlink value from the attribute dictionary, or 0 when the query
                // fails or the key is absent.
                return dictInfo.TryGetValue("st_nlink", 0);
            }
            return 0;
        }

        /// <summary>
        ///     获得文件大小,单位为byte
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns>正值:请求成功；-1:请求失败</returns>
        public long GetFileLength(string path)
        {
            // A null or empty path, or a path that doesn't exist on the device, gives -1, so a
            // real empty file (0) is told apart from a failure.
            if (!string.IsNullOrEmpty(path))
            {
                AFCFileInfo fileInfo = this.GetFileInfo(path);
                if (fileInfo != null && fileInfo.Exists)
                {
                    return fileInfo.Length;
                }
            }

            return -1;
        }

        public DateTime GetFileModifyTime(string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                AFCFileInfo fileInfo = this.GetFileInfo(path);
                if (fileInfo != null && fileInfo.Exists)
                {
                    return fileInfo.LastWriteTime;
                }
            }
            // The default DateTime, which is DateTime.MinValue, marks a missing file or an empty
            // path.
            return new DateTime();
        }

        public bool SetFileModifyTime(string path, DateTime modifyTime)
        {
            // The epoch-1970 value is scaled by 10^9 before it goes to SetFileModTime, so 1.5
            // becomes 1,500,000,000; anything below one billionth is truncated by the long cast.
            long epoch1970ModifyTime = (long)(modifyTime.ToEpoch1970() * 1000000000);
            return this.Client.SetFileModTime(path, epoch1970ModifyTime) == AFCErrorCode.Success;
        }

        public bool SetFileModifyTime(string path, double epoch1970ModifyTime)
        {
            // Same scaling as the DateTime overload; for example, 1,000,000,000.25 becomes
            // 1,000,000,000,250,000,000.
            long nano_epoch1970ModifyTime = (long)(epoch1970ModifyTime * 1000000000);
            return this.Client.SetFileModTime(path, nano_epoch1970ModifyTime) == AFCErrorCode.Success;
        }

        public void MakeLink(string linkName, string target, FileSystemType fileType, FileLinkType linktype)
        {
            AFCLinkType afcLinkType = AFCLinkType.None;
            // Only hard and symbolic links are accepted; any other FileLinkType throws
            // ArgumentException before the device is contacted.
            switch (linktype)
            {
                case FileLinkType.Hard:
                    afcLinkType = AFCLinkType.Hard;
                    break;
                case FileLinkType.Symbol:
                    afcLinkType = AFCLinkType.Symbol;
                    break;
                default:
                    throw new ArgumentException("linkType");
            }

            AFCErrorCode ret = Client.MakeLink(linkName, target, afcLinkType);
            // A device-side failure throws, with the AFC error code carried as the exception's
            // number, and is not reported through a return value.
            if (ret != AFCErrorCode.Success)
            {
                throw new MobileIOException("Make Link Error", (int)ret);
            }
        }

        public bool DeleteFile(string path)
        {
            // Succeeds only on AFCErrorCode.Success; any other code, including a missing path,
            // gives false.
            if (this.Client.RemovePath(path) == AFCErrorCode.Success)
            {
                return true;
            }
            return false;
        }

        public bool DeleteDirectory(string directory)
        {
            // The single-argument form always deletes recursively.
            return this.DeleteDirectory(directory, true);
        }

        /// <summary>
        /// The directory itself is removed only if every child was removed. A non-recursive call
        /// sends just the final RemovePath and leaves its outcome to the device.
        /// </summary>
        public bool DeleteDirectory(string directory, bool recursive)
        {
            bool success = true;

            if (recursive)
            {
                // Lists only the immediate children. Because ReadDirectory has already returned
                // the names before the first deletion, removing entries doesn't disturb the loop.
                IEnumerable<IFileSystemInfo> infos = this.GetFilesInfo(null, directory, FileSystemType.FilesAll, false);

                foreach (IFileSystemInfo info in infos)
                {
                    if (info.FileType == FileSystemType.Directory)
                    {
                        // The compound &= still evaluates the right side after a failure, so every
                        // child is attempted even once success is false.
                        success &= this.DeleteDirectory(info.FullName, recursive);
                    }
                    else
                    {
                        success &= this.Client.RemovePath(info.FullName) == AFCErrorCode.Success;
                    }
                }
            }

            if (success)
            {
                success = this.Client.RemovePath(directory) == AFCErrorCode.Success;
            }

            return success;
        }

        public bool FileExists(string path)
        {
            // A null or empty path is reported as missing without contacting the device.
            if (!string.IsNullOrEmpty(path))
            {
                int dead = 0;
                AFCErrorCode err;
                bool ret;
                while (true)
                {
                    NSDictionary dictInfo;
                    err = this.Client.GetFileInfo(path, out dictInfo);
                    // This is recomputed on every attempt. Error codes other than NotFound and
                    // InvalidArgument still count as existing whenever a dictionary came back.
                    ret = err != AFCErrorCode.NotFound && err != AFCErrorCode.InvalidArgument && dictInfo != null;
                    if (err == AFCErrorCode.BrokenPipe || err == AFCErrorCode.DaemonNotRunning)
                    {
                        // Broken connections are retried with a restart. The first and second
                        // failures each stop, wait 500 ms and start again, and the third breaks
                        // out with that attempt's result, so there are at most three queries and
                        // two restarts.
                        if (++dead >= 3)
                        {
                            break;
                        }

                        lock (this.syncObject)
                        {
                            this.Stop();
                            AsyncTask.ThreadSleep(500);
                            this.Start();
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                return ret;
            }
            return false;
        }

        public bool DirectoryExists(string directory)
        {
            bool ret = false;

            if (!string.IsNullOrEmpty(directory))
            {
                NSDictionary dictInfo;
                AFCErrorCode err = this.Client.GetFileInfo(directory, out dictInfo);
                // A single query with no reconnect retry; the path must exist and report S_IFDIR,
                // so a link to a directory gives false.
                ret = err != AFCErrorCode.NotFound && err != AFCErrorCode.InvalidArgument && dictInfo != null
                    && dictInfo.TryGetValue("st_ifmt", string.Empty) == "S_IFDIR";
            }

            return ret;
        }

        public bool CreateDirectory(string path)
        {
            return Client.MakeDirectory(path) == AFCErrorCode.Success;
        }

        public bool Rename(string path, string name)
        {
            // A bare new name is resolved against the old path's directory, so renaming
            // "/Media/a.txt" to "b.txt" targets "/Media/b.txt". A name that already contains a
            // directory is used as given.
            if (string.IsNullOrEmpty(System.IO.UnixPath.GetDirectoryName(name)))
            {
                string dir = System.IO.UnixPath.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    name = System.IO.UnixPath.ReplaceDirectorySeparatorChars(System.IO.UnixPath.Combine(dir, name));
                }
            }
            return Client.RenamePath(path, name) == AFCErrorCode.Success;
        }

        public bool Move(string path, string newPath)
        {
            // Unlike Rename, newPath goes to the device unchanged.
            return Client.RenamePath(path, newPath) == AFCErrorCode.Success;
        }

        public ICollection<string> GetDirectories(string directory)
        {
            return this.GetFiles(directory, AFCFileType.Directory);
        }

        public ICollection<string> GetFiles(string directory)
        {
            return this.GetFiles(directory, AFCFileType.File);
        }

        /// <summary>
        /// Builds the same list as GetDirAllFiles: the directory's own files, then the contents of
        /// each subdirectory gathered by GetDirAllFiles.
        /// </summary>
        public ICollection<string> GetDirAllFilesByExtensions(string directory)
        {
            List<string> files = new List<string>();
            ICollection<string> subfiles = this.GetFiles(directory);
            if (subfiles != null && subfiles.Count > 0)
            {
                files.AddRange(subfiles);
            }

            ICollection<string> subdirs = this.GetDirectories(directory);
            if (subdirs != null && subdirs.Count > 0)
            {
                foreach (string subdir in subdirs)
                {
                    ICollection<string> files2 = GetDirAllFiles(subdir);
                    if (files2 != null && files2.Count > 0)
                    {
                        files.AddRange(files2);
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Depth-first walk. Each level lists the directory twice, once for files and once for
        /// directories, and queries every entry, so the number of device calls grows with the size
        /// of the tree.
        /// </summary>
        public ICollection<string> GetDirAllFiles(string directory)
        {
            List<string> files = new List<string>();
            ICollection<string> subfiles = this.GetFiles(directory);
            if (subfiles != null && subfiles.Count > 0)
            {
                files.AddRange(subfiles);
            }

            ICollection<string> subdirs = this.GetDirectories(directory);
            if (subdirs != null && subdirs.Count > 0)
            {
                foreach (string subdir in subdirs)
                {
                    ICollection<string> files2 = GetDirAllFiles(subdir);
                    if (files2 != null && files2.Count > 0)
                    {
                        files.AddRange(files2);
                    }
                }
            }

            return files;
        }

        public ICollection<string> GetItems(string directory)
        {
            return this.GetFiles(directory, AFCFileType.All);
        }

        public ICollection<string> GetFiles(string directory, AFCFileType fileType)
        {
            // A null or empty directory means the device root.
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/";
            }
            List<string> files = new List<string>();
            ICollection<string> contents;
            AFCErrorCode err = this.Client.ReadDirectory(directory, out contents);
            if (err == AFCErrorCode.Success)
            {
                foreach (string ctt in contents)
                {
                    // Empty names and the "." and ".." entries are skipped so the walk never
                    // revisits the same or the parent directory.
                    if (!string.IsNullOrEmpty(ctt) && ctt != "." && ctt != "..")
                    {
                        string item = System.IO.UnixPath.Combine(directory, ctt);
                        // AFCFileType.All adds every entry without the per-entry attribute query
                        // used by the other filters.
                        if (fileType == AFCFileType.All)
                        {
                            files.Add(item);
                        }
                        else
                        {
                            AFCFileInfo info = this.GetFileInfo(item);
                            // An entry passes when its type shares at least one bit with the
                            // requested fileType, that is, when the masked result differs from
                            // Unknown.
                            if (info != null && info.Exists && (info.Type & fileType) != AFCFileType.Unknown)
                            {
                                files.Add(item);
                            }
                        }
                    }
                }
            }
            else
            {
                // A failed listing is logged with its error code in hex, and the method returns an
                // empty list, not null.
                Loger.WriteLine(string.Format("AFCDirectoryOpen {0} Error code={1:x}: ", directory, (int)err), LogLevel.Error);
            }
            return files;
        }

        public IEnumerable<IFileSystemInfo> GetFilesInfo(IAsyncTaskExecution parentTask, string directory, FileSystemType fileType, bool recursive)
        {
            return this.GetFilesInfo(parentTask, directory, fileType, string.Empty, recursive);
        }

        public bool ReadContents(string directory, out ICollection<string> contents)
        {
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/";
            }

            // The names are returned exactly as the client reports them, without the filtering and
            // path joining that GetFiles applies.
            return this.Client.ReadDirectory(directory, out contents) == AFCErrorCode.Success;
        }

        /// <summary>
        /// Eager variant: the whole tree is read before returning. The predicate filters only what
        /// is added; it doesn't stop the descent, so subdirectories are walked even when they fail
        /// it. A null match accepts everything.
        /// </summary>
        public ICollection<IFileSystemInfo> GetFilesInfo(IAsyncTaskExecution parentTask, string directory, Predicate<IFileSystemInfo> match, bool recursive)
        {
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/";
            }

            List<IFileSystemInfo> files = new List<IFileSystemInfo>();
            ICollection<string> contents;
            AFCErrorCode err = this.Client.ReadDirectory(directory, out contents);
            if (err == AFCErrorCode.Success)
            {
                foreach (string ctt in contents)
                {
                    if (!string.IsNullOrEmpty(ctt) && ctt != "." && ctt != "..")
                    {
                        string item = System.IO.UnixPath.Combine(directory, ctt);

                        AFCFileSystemInfo info = this.GetItemInfo(item, AFCFileType.Unknown);
                        if (info != null)
                        {
                            if (match == null || match(info))
                            {
                                files.Add(info);
                            }

                            if (recursive && info.FileType == FileSystemType.Directory)
                            {
                                ICollection<IFileSystemInfo> subitems = this.GetFilesInfo(parentTask, item, match, recursive);
                                if (subitems != null && subitems.Count > 0)
                                {
                                    files.AddRange(subitems);
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Loger.WriteLine(string.Format("AFCDirectoryOpen {0} Error code={1:x}: ", directory, (int)err), LogLevel.Error);
            }

            return files;
        }

        public IEnumerable<IFileSystemInfo> GetFilesInfo(IAsyncTaskExecution parentTask, string directory, FileSystemType fileType, string excludeDir, bool recursive)
        {
            // Lazy iterator: no device call happens until enumeration starts, and each directory
            // is listed when the enumeration reaches it.
            if (string.IsNullOrEmpty(directory))
            {
                directory = "/";
            }

            AFCErrorCode err = this.Client.ReadDirectory(directory, out ICollection<string> contents);
            if (err == AFCErrorCode.Success)
            {
                foreach (string ctt in contents)
                {
                    // excludeDir is matched against bare entry names, case-sensitively, and only
                    // at this level, because the recursive call passes an empty string.
                    if (!string.IsNullOrEmpty(ctt) && ctt != "." && ctt != ".." && !(!string.IsNullOrEmpty(excludeDir) && string.Equals(ctt, excludeDir)))
                    {
                        string item = System.IO.UnixPath.Combine(directory, ctt);
                        AFCFileSystemInfo info = this.GetItemInfo(item, AFCFileType.Unknown);
                        if (info != null)
                        {
                            // An item is yielded only when every bit of its FileType is included
                            // in the requested fileType.
                            if ((info.FileType & fileType) == info.FileType)
                            {
                                yield return info;
                            }
                            if (recursive && info.FileType == FileSystemType.Directory)
                            {
                                IEnumerable<IFileSystemInfo> items = this.GetFilesInfo(parentTask, item, fileType, string.Empty, recursive);
                                if (items != null)
                                {
                                    foreach (IFileSystemInfo childInfo in items)
                                    {
                                        yield return childInfo;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                Loger.WriteLine(string.Format("AFCDirectoryOpen {0} Error code={1:x}: ", directory, (int)err), LogLevel.Error);
            }
            yield break;
        }
        #endregion

        #region Overrides of IFileManager
        /// <summary>
        /// Uploads and device-to-device moves share sendChannel; downloads, including backup
        /// downloads, go to receiveChannel.
        /// </summary>
        private readonly IAsyncTaskScheduler sendChannel = new SingleAsyncTaskScheduler();
        private readonly IAsyncTaskScheduler receiveChannel = new SingleAsyncTaskScheduler();

        /// <summary>
        /// Lets callers queue their own tasks, for example ones built by GetFileTask, on the
        /// receive channel.
        /// </summary>
        public void AddReceiveTask(AsyncTask task)
        {
            this.receiveChannel.Add(task);
        }

        /// <summary>
        /// Lets callers queue their own tasks, for example ones built by PutFileTask, on the send
        /// channel.
        /// </summary>
        public void AddSendTask(AsyncTask task)
        {
            this.sendChannel.Add(task);
        }

        public ZALRELIN.Serialization.NSPropertyList ReadPlistFile(string sourcePath)
        {
            // The plist is parsed from the device stream, and the stream is disposed even if
            // parsing throws.
            using (System.IO.Stream stream = this.OpenRead(sourcePath))
            {
                return NSPropertyList.FromStream(stream);
            }
        }

        //获得iOS文件的哈希值
        public string GetFileHash(string path, HashAlgorithmType algorithmType)
        {
            // Only None and Sha1 query the device; any other algorithm returns the empty string.
            // When queried, the result is whatever the client writes to the out parameter.
            string hashString = string.Empty;
            if (algorithmType == HashAlgorithmType.None || algorithmType == HashAlgorithmType.Sha1)
            {
                this.Client.GetFileHashString(path, out hashString);
            }
            return hashString;
        }

        public AsyncTask GetFile(string sourcePath, string destPath, SyncCompletedHandler completed, object userState)
        {
            // Wraps a local path in a FileConsumer and queues the download.
            return this.GetFile(sourcePath, new FileConsumer(destPath), completed, userState);
        }

        public AsyncTask GetFileTask(string sourcePath, string destPath, SyncCompletedHandler completed, object userState)
        {
            return this.GetFileTask(sourcePath, new FileConsumer(destPath), completed, userState);
        }

        /// <summary>
        /// Creates the download task without queueing it, so the caller decides where and when it
        /// runs.
        /// </summary>
        public AsyncTask GetFileTask(string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState)
        {
            return new ReceiveItem(this, sourcePath, destStorage, completed, userState);
        }

        public AsyncTask GetFile(string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState)
        {
            // Queued on the receive channel; the same task is returned so the caller can track it.
            AsyncTask receiveItem = GetFileTask(sourcePath, destStorage, completed, userState);
            this.receiveChannel.Add(receiveItem);
            return receiveItem;
        }

        public AsyncTask GetBackupFileTask(string backupFile, string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState)
        {
            // Creates the backup-preferring download without queueing it.
            return new ReceiveBackupItem(this, backupFile, sourcePath, destStorage, completed, userState);
        }

        public AsyncTask GetBackupFile(string backupFile, string sourcePath, IFileConsumer destStorage, SyncCompletedHandler completed, object userState)
        {
            // Queued on the receive channel, like GetFile.
            AsyncTask receiveItem = this.GetBackupFileTask(backupFile, sourcePath, destStorage, completed, userState);
            this.receiveChannel.Add(receiveItem);
            return receiveItem;
        }

        public AsyncTask PutFile(string destPath, string sourcePath, SyncCompletedHandler completed, object userState)
        {
            // Wraps a local path in a FileProvider and queues the upload.
            return this.PutFile(destPath, new FileProvider(sourcePath), completed, userState);
        }

        public AsyncTask PutFileTask(string destPath, IFileProvider source, SyncCompletedHandler completed, object userState)
        {
            // Creates the upload task without queueing it.
            return new SendItem(this, destPath, source, completed, userState);
        }

        public AsyncTask PutFile(string destPath, IFileProvider source, SyncCompletedHandler completed, object userState)
        {
            // Queued on the send channel; the same task is returned for tracking.
            AsyncTask sendItem = this.PutFileTask(destPath, source, completed, userState);
            this.sendChannel.Add(sendItem);
            return sendItem;
        }

        public IAsyncTask MoveFile(string srcFileName, string destFileName, bool copy, SyncCompletedHandler completed, object userState)
        {
            // The copy flag decides between copy and move, and the task is queued on the send
            // channel beside the uploads.
            AsyncTask moveItem = new CopyItem(this, destFileName, srcFileName, copy, completed, userState);
            this.sendChannel.Add(moveItem);
            return moveItem;
        }

        internal AFCClient ClientInternal
        {
            get
            {
                // Returns the field without the reconnect check, so it can be null before the
                // first start or stale after a dropped socket.
                return client;
            }
        }

        public AFCClient Client
        {
            get
            {
                // The check and restart happen under syncObject, so concurrent callers don't stop
                // or start the service at the same time.
                lock (this.syncObject)
                {
                    // Only a socket that exists and reports disconnected is torn down, with a 500
                    // ms wait afterwards; a null socket just leads to the Start below.
                    if (this.Socket != null && !this.Socket.Connected)
                    {
                        // 断开已经存在的连接
                        this.Stop();

                        //等待服务器断开
                        AsyncTask.ThreadSleep(500);
                    }

                    if (!this.Started)
                    {
                        this.Start();
                    }
                }
                // Read after the lock is released, so a concurrent restart can replace the field
                // between the check and the return.
                return this.client;
            }
        }

        [Obsolete]
        public IntPtr AFCHandle
        {
            // Each read goes through AllocHandle, so it pins the client on first use and returns
            // the same handle until the service stops.
            get { return AllocHandle(); }
        }

        public IPathService PathUtils
        {
            get
            {
                return ZALRELIN.UnixPathUtilsBase.Instance;
            }
        }

        private string currentDir = string.Empty;

        public string CurrentDirectory
        {
            get
            {
                return currentDir;
            }
            set
            {
                // Stored as given, with no normalization or existence check.
                currentDir = value;
            }
        }
        #endregion

        public enum AFCTYPE
        {
            AFC = 0,
            AFC2,
        }
    }
}
