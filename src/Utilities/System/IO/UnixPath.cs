namespace System.IO
{
    /// <summary>
    /// Path helpers for device paths, which use '/' as separator.
    /// </summary>
    public static class UnixPath
    {
        private const char DirectorySeparatorChar = '/';

        public static string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path2))
            {
                return path1 ?? string.Empty;
            }
            if (string.IsNullOrEmpty(path1) || path2[0] == DirectorySeparatorChar)
            {
                return path2;
            }
            if (path1[path1.Length - 1] == DirectorySeparatorChar)
            {
                return path1 + path2;
            }
            return path1 + DirectorySeparatorChar + path2;
        }

        /// <summary>
        /// The directory part of a path: "" when the path has no separator, null for null or the root.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            if (path == null)
            {
                return null;
            }
            int index = path.LastIndexOf(DirectorySeparatorChar);
            if (index < 0)
            {
                return string.Empty;
            }
            if (index == 0)
            {
                return path.Length == 1 ? null : "/";
            }
            string directory = path.Substring(0, index);
            while (directory.Length > 1 && directory[directory.Length - 1] == DirectorySeparatorChar)
            {
                directory = directory.Substring(0, directory.Length - 1);
            }
            return directory;
        }

        public static string GetFileName(string path)
        {
            if (path == null)
            {
                return null;
            }
            int index = path.LastIndexOf(DirectorySeparatorChar);
            return index < 0 ? path : path.Substring(index + 1);
        }

        public static string ReplaceDirectorySeparatorChars(string path)
        {
            return path == null ? null : path.Replace('\\', DirectorySeparatorChar);
        }
    }
}
