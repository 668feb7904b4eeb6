/*
 * Opens a backup's manifest store. GetManifestDB resolves the manifest file in the backup
 * directory, creating the directory first when asked, and picks the file name from the device's
 * major OS version. Create then chooses the SQLite or MBDB implementation from that file's
 * extension.
 */
using System;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Opens a backup's manifest: Manifest.db (SQLite, iOS 10 on) or Manifest.mbdb (before).
    /// </summary>
    internal static class BackupManifestDB
    {
        public static IBackupManifestDB GetManifestDB(AMDevice device, IMutableDirectoryInfo source, bool create)
        {
            return Create(GetManifestFileInfo(device, source, create), create);
        }

        public static IMutableFileInfo GetManifestFileInfo(AMDevice device, IMutableDirectoryInfo source, bool create)
        {
            if (create && !source.Exists)
            {
                source.Create();
                source.Refresh();
            }
            // A major version of 10 or higher selects the Manifest.db name, so a device at 9.x
            // gets the MBDB name.
            string name = device.Info.ProductVersion.Major >= 10 ? BaseBackupTask.ManifestdbFileName : BaseBackupTask.ManifestmbdbFileName;
            return source.GetFile(name);
        }

        public static IBackupManifestDB Create(IMutableFileInfo file, bool create)
        {
            // The match ignores case; any other extension falls through to the MBDB reader.
            if (string.Equals(file.Extension, "db", StringComparison.OrdinalIgnoreCase))
            {
                return new BackupManifestSQLite(file.FullName, create);
            }
            return new BackupManifestMBDB(file, create);
        }

        public static IBackupManifestDB Create(string fileName, bool create)
        {
            return Create(new MutableFileInfo(fileName), create);
        }
    }
}
