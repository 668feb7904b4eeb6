using System;

namespace ZALRELIN
{
    /// <summary>
    /// Path arithmetic with '/' as separator (device paths, DeviceLink paths, backup folders).
    /// </summary>
    public class UnixPathUtilsBase : IPathService
    {
        private const char Separator = '/';

        private static readonly UnixPathUtilsBase instance = new UnixPathUtilsBase();

        protected UnixPathUtilsBase()
        {
        }

        public static UnixPathUtilsBase Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// PATH_MAX of iOS.
        /// </summary>
        public int MaxPathLength
        {
            get { return 1024; }
        }

        public string Combine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path2))
            {
                return path1 ?? string.Empty;
            }
            if (string.IsNullOrEmpty(path1) || path2[0] == Separator)
            {
                return path2;
            }
            if (path1[path1.Length - 1] == Separator)
            {
                return path1 + path2;
            }
            return path1 + Separator + path2;
        }

        public string AppendFileName(string path, string suffix)
        {
            if (string.IsNullOrEmpty(path))
            {
                return suffix;
            }
            int nameStart = path.LastIndexOf(Separator) + 1;
            int dot = path.LastIndexOf('.');
            if (dot <= nameStart)
            {
                return path + suffix;
            }
            return path.Substring(0, dot) + suffix + path.Substring(dot);
        }

        public string GetSubDirectoryName(string rootName, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string relative = path.TrimStart(Separator);
            string root = string.IsNullOrEmpty(rootName) ? string.Empty : rootName.Trim(Separator);
            if (root.Length == 0)
            {
                return relative;
            }
            if (string.Equals(relative.TrimEnd(Separator), root, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            if (relative.Length > root.Length && relative[root.Length] == Separator
                && relative.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return relative.Substring(root.Length + 1);
            }
            return relative;
        }

        public string GetFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            return path.Substring(path.LastIndexOf(Separator) + 1);
        }

        public string GetDirectoryName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            int index = path.LastIndexOf(Separator);
            if (index < 0)
            {
                return string.Empty;
            }
            if (index == 0)
            {
                return path.Length > 1 ? Separator.ToString() : string.Empty;
            }
            return path.Substring(0, index);
        }
    }
}
