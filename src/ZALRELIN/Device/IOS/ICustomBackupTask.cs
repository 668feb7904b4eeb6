using ZALRELIN.Device.IOS.FileProtocol;

namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// A selective backup: what it takes is chosen by content types, app ids and filters.
    /// </summary>
    public interface ICustomBackupTask : IAsyncTask
    {
        void AddFilter(ICustomBackupFilter filter);

        void AddContentFilter(CustomContentTypes types);

        void AddFilterAppId(string appId);
    }
}
