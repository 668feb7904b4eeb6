namespace ZALRELIN
{
    /// <summary>
    /// Path arithmetic of a store.
    /// </summary>
    public interface IPathService
    {
        string Combine(string path1, string path2);

        /// <summary>
        /// The path with suffix added to the file name before its extension ("a/Manifest.db", "_inc" gives "a/Manifest_inc.db").
        /// </summary>
        string AppendFileName(string path, string suffix);

        /// <summary>
        /// path relative to the folder rootName it starts with ("" for rootName itself); other paths come back without a leading separator.
        /// </summary>
        string GetSubDirectoryName(string rootName, string path);

        string GetFileName(string path);

        /// <summary>
        /// The directory part of path, "" when it has none.
        /// </summary>
        string GetDirectoryName(string path);

        int MaxPathLength { get; }
    }
}
