namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// What a backup folder's Manifest.plist says about the backup and its device.
    /// </summary>
    public class BackupDeviceInfo
    {
        public bool IsEncrypted { get; set; }

        public string Time { get; set; }

        public BackupAppInfo[] Apps { get; set; }

        public string UUID { get; set; }

        public string SerialNumber { get; set; }

        public string ProductVersion { get; set; }

        public string ProductType { get; set; }

        public string DeviceName { get; set; }
    }
}
