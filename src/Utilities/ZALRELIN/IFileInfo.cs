namespace ZALRELIN
{
    public interface IFileInfo : IFileSystemInfo
    {
        long Length { get; }

        IFileProvider GetProvider();

        void CopyTo(IMutableFileInfo dest, bool overwrite);
    }
}
