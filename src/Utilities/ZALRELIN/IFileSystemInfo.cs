using System;

namespace ZALRELIN
{
    /// <summary>
    /// A file or directory of some store (local disk, device).
    /// </summary>
    public interface IFileSystemInfo
    {
        string Name { get; }

        string FullName { get; }

        bool Exists { get; }

        FileSystemType FileType { get; }

        DateTime CreationTime { get; set; }

        DateTime LastWriteTime { get; set; }

        DateTime LastAccessTime { get; set; }
    }
}
