using System.IO;

namespace ZALRELIN
{
    /// <summary>
    /// A writable file: Create opens it empty for writing.
    /// </summary>
    public interface IFileConsumer
    {
        Stream Create();

        Stream Create(FileOptions options);
    }
}
