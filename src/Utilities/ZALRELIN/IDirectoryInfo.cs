using System.Collections.Generic;

namespace ZALRELIN
{
    public interface IDirectoryInfo : IFileSystemInfo
    {
        /// <summary>
        /// A file by name or relative path under this directory.
        /// </summary>
        IFileInfo GetFile(string name);

        /// <summary>
        /// The items of this directory.
        /// </summary>
        IEnumerable<IFileSystemInfo> GetContents(SearchContentOptions options);
    }
}
