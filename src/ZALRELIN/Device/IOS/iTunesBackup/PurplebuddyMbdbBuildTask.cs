using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Puts the Setup Assistant's preferences (HomeDomain Library/Preferences/com.apple.purplebuddy.plist), marked as
    /// set up, into a backup folder and its records, so that the device does not start over in Setup after the restore.
    /// </summary>
    internal class PurplebuddyMbdbBuildTask : MbdbBuildTask
    {
        private const string Domain = "HomeDomain";
        private const string RelativePath = "Library/Preferences/com.apple.purplebuddy.plist";

        private readonly AMDevice device;
        private readonly bool manifestDB;

        public PurplebuddyMbdbBuildTask(AMDevice device, bool manifestDB, Dictionary<string, MBFileRecord> records, IMutableDirectoryInfo source,
            SyncCompletedHandler completed, object userState)
            : base(source, completed, userState)
        {
            this.device = device;
            this.manifestDB = manifestDB;
            this.SetMbdbRecordProperties(manifestDB, records);
        }

        protected override bool OnWork(object workUserState)
        {
            string fileId = BackupService.GetBackupFileId(Domain, RelativePath);
            string localPath = this.GetLocalBackupFilePath(fileId);
            NSDictionary settings = null;
            if (File.Exists(localPath))
            {
                try
                {
                    settings = NSPropertyList.FromFile(localPath).ContentDict;
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("Read purplebuddy plist failed: ", ex);
                }
            }
            if (settings == null)
            {
                settings = new NSDictionary();
            }
            settings["SetupDone"] = true;
            settings["SetupFinishedAllSteps"] = true;

            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            PListHelper.SavePlistFile(settings, localPath);
            Loger.WriteLine(string.Format("Purplebuddy record for {0} ({1})", this.device.UDID, fileId), LogLevel.Info);

            this.AddFileRecord(MBFileRecord.CreateFile(new MutableFileInfo(localPath), fileId, Domain, RelativePath, !this.manifestDB), true);
            this.AddDir(Domain, RelativePath, new Dictionary<string, string>());
            return true;
        }
    }
}
