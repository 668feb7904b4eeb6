namespace ZALRELIN.Device.IOS.FileProtocol
{
    /// <summary>
    /// A filter that chooses the files of a selective backup.
    /// </summary>
    public interface ICustomBackupFilter
    {
    }
}
