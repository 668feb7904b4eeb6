namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// An application recorded in a backup's Manifest.plist.
    /// </summary>
    public class BackupAppInfo
    {
        public string AppId { get; set; }

        public string ContainerContentClass { get; set; }

        public string AppVersion { get; set; }

        public string Path { get; set; }
    }
}
