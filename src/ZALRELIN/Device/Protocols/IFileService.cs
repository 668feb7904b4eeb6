namespace ZALRELIN.Device.Protocols
{
    using ZALRELIN;

    public interface IFileService
    {
        IMutableFileInfo GetFileInfo(string path);

        IMutableDirectoryInfo GetDirectoryInfo(string path);
    }
}
