namespace ZALRELIN.IO
{
    public static class IFileSystemInfoHelper
    {
        /// <summary>
        /// The length of a file; 0 for anything that is not a file.
        /// </summary>
        public static long GetLength(IFileSystemInfo info)
        {
            IFileInfo fileInfo = info as IFileInfo;
            return fileInfo != null && fileInfo.Exists ? fileInfo.Length : 0;
        }
    }
}
