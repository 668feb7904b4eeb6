using System.IO;

namespace ZALRELIN
{
    /// <summary>
    /// A readable file.
    /// </summary>
    public interface IFileProvider
    {
        bool Exists { get; }

        long Length { get; }

        Stream OpenRead(FileOptions options);

        /// <summary>
        /// The name the file is known by (for messages).
        /// </summary>
        string GetFileName();

        /// <summary>
        /// The SHA-1 of the content, null when it cannot be read.
        /// </summary>
        byte[] ComputeSHA1();
    }
}
