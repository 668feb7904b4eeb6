using System;

namespace ZALRELIN
{
    [Flags]
    public enum FileSystemType
    {
        Unknown = 0,
        File = 1,
        Directory = 2,
        Symlink = 4,
        Link = 8,
        FilesAll = File | Directory | Symlink | Link,
        FtpHostedDirectory = 16,
    }
}
