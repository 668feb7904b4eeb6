using System.Collections.Generic;

namespace System.IO
{
    public static class PathUtils
    {
        /// <summary>
        /// Path.Combine of the local file system that skips null or empty parts.
        /// </summary>
        public static string Combine(params string[] paths)
        {
            List<string> parts = new List<string>();
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    if (!string.IsNullOrEmpty(path))
                    {
                        parts.Add(path);
                    }
                }
            }
            return parts.Count == 0 ? string.Empty : Path.Combine(parts.ToArray());
        }
    }
}
