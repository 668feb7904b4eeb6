namespace ZALRELIN
{
    /// <summary>
    /// A file that can be read, written, moved and deleted.
    /// </summary>
    public interface IMutableFileInfo : IFileInfo, IFileProvider, IFileConsumer
    {
        new bool Exists { get; }

        new long Length { get; }

        /// <summary>
        /// The extension without the leading dot.
        /// </summary>
        string Extension { get; }

        IMutableDirectoryInfo Parent { get; }

        void Delete();

        void MoveTo(IMutableFileInfo dest);

        /// <summary>
        /// Delete, ignoring (logging) errors.
        /// </summary>
        void SafeDelete();
    }
}
