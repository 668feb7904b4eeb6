namespace ZALRELIN
{
    /// <summary>
    /// A directory that can be created, changed, moved and deleted (a backup folder, for one).
    /// </summary>
    public interface IMutableDirectoryInfo : IDirectoryInfo
    {
        IPathService PathUtils { get; }

        IMutableDirectoryInfo Parent { get; }

        /// <summary>
        /// The kind of store the directory lives in.
        /// </summary>
        FileSystemType FileSystemType { get; }

        /// <summary>
        /// True when the store is hosted and limits path lengths to PathUtils.MaxPathLength.
        /// </summary>
        bool IsHosted { get; }

        new IMutableFileInfo GetFile(string name);

        IMutableDirectoryInfo GetDirectory(string name);

        /// <summary>
        /// The file or directory at name; its FileType is Unknown when nothing is there.
        /// </summary>
        IFileSystemInfo GetItem(string name);

        bool FileExists(string name);

        void Create();

        void Refresh();

        void CreateDirectory(string name);

        /// <summary>
        /// Deletes the directory if it exists.
        /// </summary>
        void Delete(bool recursive);

        void MoveTo(IMutableDirectoryInfo dest);
    }
}
