/*
 * Builds a fresh, unencrypted backup folder for a connected iOS device from a supplied set of file
 * records, and reads the header of an existing backup back into a device-info object. At
 * construction, Init picks either the Manifest.db layout or the older Manifest.mbdb layout, based
 * on what is already on disk and on the device's major version. That flag then chooses the version
 * strings in every plist written and the name of the final manifest file. OnWork writes
 * Info.plist, Status.plist and Manifest.plist in that order, passes the shared record dictionary
 * through SetMbdbRecordProperties and two helper build tasks, and finally has a rebuild task write
 * the manifest from that dictionary's values. ParseiTunesBackup and GetBackupAppInfo are static
 * and need no device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Configuration;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Serialization;
using System.Linq;
using ZALRELIN.Device.IOS.USBCommand;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// The base task is built over the backup directory. All fields are set once, by the
    /// constructor and Init, and are only read after that, except the lazily created appManager.
    /// </summary>
    internal class iTunesBackupFilesBuildTask : MbdbBuildTask
    {
        /// <summary>
        /// When true, the Manifest.db layout is used, with "10.0"/"24.0" in Manifest.plist and
        /// "3.3" in Status.plist. When false, Manifest.mbdb is used, with "9.0"/"12.0" and "2.4".
        /// Init is the only place that sets it.
        /// </summary>
        private bool bManifestDB;
        private string BackupPath;
        private CustomContentTypes Kinds;
        /// <summary>
        /// Keyed record set shared by SetMbdbRecordProperties, both helper tasks and
        /// CreateNewBackup. Its Values are what the rebuild task writes into the manifest.
        /// </summary>
        private Dictionary<string, MBFileRecord> FilterRecords;
        private AMDevice Device;
        /// <summary>
        /// Left null until the first GetAppInfo call, so a run with no app kinds selected never
        /// creates it.
        /// </summary>
        private BackupAppManager appManager;
        public iTunesBackupFilesBuildTask(AMDevice Device, string BackupPath, Dictionary<string, MBFileRecord> FilterRecords, 
            CustomContentTypes Kinds, SyncCompletedHandler completed, object userState)
			: base(new MutableDirectoryInfo(BackupPath), completed, userState)
        {
            this.Device = Device;
            this.BackupPath = BackupPath;
            this.Kinds = Kinds;
            this.FilterRecords = FilterRecords;
            // Must run after Device and BackupPath are assigned, because Init reads both.
            Init();
        }

        protected override bool OnWork(object userstate)
        {
            Loger.WriteLine("Start itunes backup files check", LogLevel.DEVICE);
            // Init can choose the Manifest.db layout for a device below major 10 when a
            // Manifest.db file already sits in the folder. That combination is rejected with
            // ErrorCode -3 before any file is written.
            if (bManifestDB && Device.Info.ProductVersion.Major < 10)
            {
                this.OnStepChanged("iOSVersionIsLow", BackupErrorCode.iOSVersionIsLow, TaskCompletedStatus.Failed);
                this.ErrorCode = -3;
                this.ErrorText = "iOSVersionIsLow";
                return false;
            }
            // The || chain short-circuits, so a false from Info.plist skips the other two, and a
            // false from Status.plist skips Manifest.plist. Files already written stay on disk.
            if (!CrateBackupInfo() || !CreateStatusPlist() || !CreateBackupManifestPlist())
            {
                return false;
            }
            // Runs on the shared dictionary with the layout flag before either helper task
            // receives that dictionary.
            SetMbdbRecordProperties(bManifestDB, FilterRecords);
            PurplebuddyMbdbBuildTask purplebuddyTask = new PurplebuddyMbdbBuildTask(Device, bManifestDB, FilterRecords, localsource, null, null);
            // Both helper tasks run with 0.0 as the second ExecuteTask argument, against 0.9 for
            // the final rebuild. OnWork's result comes only from CreateNewBackup, not from these
            // two calls.
            ExecuteTask(purplebuddyTask, 0.0D);

            KvsDbMbdbBuildTask kvsdbTask = new KvsDbMbdbBuildTask(Device, FilterRecords, localsource, null, null);
            ExecuteTask(kvsdbTask, 0.0D);
            Loger.WriteLine("Create new mbdb", LogLevel.DEVICE);
            return CreateNewBackup(FilterRecords);
        }

        /// <summary>
        /// Chooses Manifest.db or Manifest.mbdb under BackupPath from bManifestDB and returns
        /// whatever ExecuteTask reports for the rebuild task. The rebuild task is built from every
        /// value in recordlist.
        /// </summary>
        bool CreateNewBackup(Dictionary<string, MBFileRecord> recordlist)
        {
            string filename = Path.Combine(BackupPath, "Manifest.db");
            if (!bManifestDB)
            {
                filename = Path.Combine(BackupPath, "Manifest.mbdb");
            }
            return ExecuteTask(MbdbFileRebuildTask.GetRebuildTask(new MutableFileInfo(filename), recordlist.Values, true), 0.9);
        }

        #region backup
        /// <summary>
        /// Decision table: if Manifest.mbdb exists, the flag stays false whatever the version.
        /// Otherwise, an existing Manifest.db gives true, and with neither file the device's major
        /// version decides (10 or above gives true). Example: an empty folder and a device at major
        /// 9 give false, so Manifest.mbdb will be written; the same folder with a major-14 device
        /// gives true.
        /// </summary>
        private void Init()
        {
            bManifestDB = false;
            if (!File.Exists(Path.Combine(BackupPath, "Manifest.mbdb")))
            {
                if (File.Exists(Path.Combine(BackupPath, "Manifest.db")))
                {
                    bManifestDB = true;
                }
                else if (Device.Info.ProductVersion.Major >= 10)
                {
                    bManifestDB = true;
                }
                else
                {
                    bManifestDB = false;
                }
            }
        }

        /// <summary>
        /// Adds up to two entries to srcDict. One is a Shared/AppGroup entry keyed by the group id.
        /// The other is a Data/Application entry keyed by the app id, carrying the version and path
        /// that the device reports. A null srcDict adds nothing, and an empty id skips only its own
        /// entry.
        /// </summary>
        private void AddAppManifestPlistDictNode(NSDictionary srcDict, string appid, string appgroupid)
        {
            if (srcDict != null)
            {
                if (!string.IsNullOrEmpty(appgroupid))
                {
                    NSDictionary appgroupinfo = new NSDictionary();
                    srcDict.Add(appgroupid, appgroupinfo);
                    appgroupinfo.Add("CFBundleIdentifier", appgroupid);
                    appgroupinfo.Add("ContainerContentClass", "Shared/AppGroup");
                }
                if (!string.IsNullOrEmpty(appid))
                {
                    NSDictionary appinfo = new NSDictionary();
                    iOSAppItem iosappitem = GetAppInfo(appid);
                    // When the device reports no such app, the application entry is left out, but
                    // a group entry added above stays. For example, a missing app with a non-empty
                    // group id still yields one Shared/AppGroup entry.
                    if (iosappitem != null)
                    {
                        srcDict.Add(appid, appinfo);
                        appinfo.Add("CFBundleIdentifier", appid);
                        appinfo.Add("CFBundleVersion", iosappitem.versionname);
                        appinfo.Add("ContainerContentClass", "Data/Application");
                        appinfo.Add("Path", iosappitem.path);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the BackupAppManager for this device on first use and reuses it for later
        /// lookups within the same task.
        /// </summary>
        private iOSAppItem GetAppInfo(string appid)
        {
            if (null == appManager)
                appManager = new BackupAppManager(Device);

            return appManager.GetAppInfo(appid);
        }

        /// <summary>
        /// Assembles the root dictionary (Applications, BackupKeyBag, Date, IsEncrypted, Lockdown,
        /// version strings, WasPasscodeSet), creates the folder if needed and replaces any existing
        /// Manifest.plist. Any exception, including one from Base64 decoding or saving, is logged
        /// and turned into false.
        /// </summary>
        private bool CreateBackupManifestPlist()
        {
            try
            {
                string backupKeyBag = string.Empty;
                NSDictionary root = new NSDictionary();
                NSDictionary appinfo = new NSDictionary();
                root.Add("Applications", appinfo);
                // The built-in entries depend on the major version. Below 8 there are none; from 8
                // the system browser app entry is added; from 9 the notes app group is added as
                // well. Example: major 8 gives one built-in entry, major 12 gives two.
                if (Device.Info.ProductVersion.Major >= 8)
                {
                    NSDictionary safariinfo = new NSDictionary();
                    appinfo.Add("com.apple.mobilesafari", safariinfo);
                    safariinfo.Add("CFBundleIdentifier", "com.apple.mobilesafari");
                    safariinfo.Add("CFBundleVersion", "600.1");
                    safariinfo.Add("ContainerContentClass", "Data/Application");
                    safariinfo.Add("Path", "/Applications/MobileSafari.app");

                    if (Device.Info.ProductVersion.Major >= 9)
                    {
                        NSDictionary notesinfo = new NSDictionary();
                        appinfo.Add("group.com.apple.notes", notesinfo);
                        notesinfo.Add("CFBundleIdentifier", "group.com.apple.notes");
                        notesinfo.Add("ContainerContentClass", "Shared/AppGroup");
                    }
                }

                // Each content flag is tested on its own, so several apps can be listed in one
                // manifest. The test compares the masked bits with the whole flag value, so a flag
                // made of several bits counts only when all of its bits are set in Kinds.
                if ((Kinds & CustomContentTypes.WABusiness) == CustomContentTypes.WABusiness)
                {
                    AddAppManifestPlistDictNode(appinfo, "net.whatsapp.WhatsAppSMB", "group.net.whatsapp.WhatsAppSMB.shared");
                }
                if ((Kinds & CustomContentTypes.WhatsApp) == CustomContentTypes.WhatsApp)
                {
                    AddAppManifestPlistDictNode(appinfo, "net.whatsapp.WhatsApp", "group.net.whatsapp.WhatsApp.shared");
                }
                if ((Kinds & CustomContentTypes.WeChat) == CustomContentTypes.WeChat)
                {
                    AddAppManifestPlistDictNode(appinfo, "com.tencent.xin", "group.com.tencent.xin");
                }
                if ((Kinds & CustomContentTypes.Viber) == CustomContentTypes.Viber)
                {
                    AddAppManifestPlistDictNode(appinfo, "com.viber", "group.viber.share.container");
                }
                if ((Kinds & CustomContentTypes.Kik) == CustomContentTypes.Kik)
                {
                    AddAppManifestPlistDictNode(appinfo, "com.kik.chat", "group.com.kik.chat");
                }
                if ((Kinds & CustomContentTypes.Line) == CustomContentTypes.Line)
                {
                    AddAppManifestPlistDictNode(appinfo, "jp.naver.line", "group.com.linecorp.line");
                }
                
                // A fixed Base64 string, identical in every backup this task writes. It is decoded
                // into raw bytes when stored under BackupKeyBag below.
                backupKeyBag = "VkVSUwAAAAQAAAADVFlQRQAAAAQAAAABVVVJRAAAABA3inHV9cdF3IvQHNRXYGWwSE1DSwAAACgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAV1JBUAAAAAQAAAAAU0FMVAAAABQlcERi6tJpifVFj0kF9CHEpa61RklURVIAAAAEAAAnEFVVSUQAAAAQM304zYbSTmyv6+q1OzQKXkNMQVMAAAAEAAAAC1dSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAoVkEkJkpH1gU6UACDhsZyvwAFVAMHJrpE8oTzYJ8wz+gWwFA0Qi1TFFVVSUQAAAAQBySNuI3OS8uUmXC1OweJiUNMQVMAAAAEAAAACldSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAovT15SeSvXLhHZ0G/dIswGk68WjbL5qm1Tq5gxYcNY8YNWNYwoBtFT1VVSUQAAAAQCXNFRRtRTIu4AvWgs4DXVENMQVMAAAAEAAAACVdSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAogpfe0FNVV02SWH21P7t/K3EKtde/zcliy0AhOdaUuwM4xOE3HsbQG1VVSUQAAAAQjth+7XsbTtqOEOOaAmB2UUNMQVMAAAAEAAAACFdSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAoX+QmShPZUGn9EeakfiYNLSd0fTZKiTQ+0BNbd5Lm2qi4A+n89e8ncFVVSUQAAAAQzIJAaF87SY6mVfgXSL7dUkNMQVMAAAAEAAAAB1dSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAo7HkdWdEvgvgNfm7hVjncZJHJSFVyKPXfkz9nZKpB6IodmvkURrBw8lVVSUQAAAAQRJwq/oevQPm30SGJSMg8JUNMQVMAAAAEAAAABldSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAoRFKLUVKWM5oFimCR/fc0rK+oQCniuP/ubg0T/OuGQt47t83gHMWb4FVVSUQAAAAQuZ4e7mwYSaqESNr5RFZg10NMQVMAAAAEAAAABVdSQVAAAAAEAAAAA0tUWVAAAAAEAAAAAFdQS1kAAAAosG+sKCJMVQNPb65BG3cSEtLankhg6ZKNvluQ/xQ1an59OkN1EA5JDlVVSUQAAAAQQVc69M4SQOKhY0YW8pJ2LENMQVMAAAAEAAAABFdSQVAAAAAEAAAAAktUWVAAAAAEAAAAAFdQS1kAAAAodfjViaYeYP6ATsyNQZ2kAnq0VuFZoOIFiiz+Y9mUaAB+GPAbDNtM31VVSUQAAAAQUNVQg1WgRGO3+9wkNpkblkNMQVMAAAAEAAAAA1dSQVAAAAAEAAAAAktUWVAAAAAEAAAAAFdQS1kAAAAoB2WgXif6XPOmqf76Zv0lYrJ9CSIsrAUM00Wo2stYGVMEuUF8aY83ClVVSUQAAAAQp8mg/NjzTl+N4RTN2Js6TkNMQVMAAAAEAAAAAldSQVAAAAAEAAAAAktUWVAAAAAEAAAAAFdQS1kAAAAo9uqlzbojfNDoT1gU7rpbPLj7+xycZ+IJiFqwyWa9R6e54HvMOqznUFVVSUQAAAAQlT2QXhW+R3uwu0/fcjX22kNMQVMAAAAEAAAAAVdSQVAAAAAEAAAAAktUWVAAAAAEAAAAAFdQS1kAAAAo1ckh/fHntDXbmX9tN6O0r7MVNKth2HtWCTY+R9cFGI4Y4IGoUQeuSQ==";
                // All six accessibility settings are written as false.
                NSDictionary Accessibility = new NSDictionary();
                Accessibility.Add("ClosedCaptioningEnabledByiTunes", false);
                Accessibility.Add("InvertDisplayEnabledByiTunes", false);
                Accessibility.Add("MonoAudioEnabledByiTunes", false);
                Accessibility.Add("SpeakAutoCorrectionsEnabledByiTunes", false);
                Accessibility.Add("VoiceOverTouchEnabledByiTunes", false);
                Accessibility.Add("ZoomTouchEnabledByiTunes", false);

                NSDictionary Notes = new NSDictionary();
                Notes.Add("AccountNames", new NSArray());
                Notes.Add("Sources", new NSArray());
                NSDictionary Calendars = new NSDictionary();
                Calendars.Add("AccountNames", new NSArray());
                Calendars.Add("Sources", new NSArray());
                NSDictionary mobile_data = new NSDictionary();
                mobile_data.Add("Calendars", Calendars);
                mobile_data.Add("Notes", Notes);
                // Device identity fields copied from Device.Info. ProductVersion is stored in its
                // string form, not as a version object.
                NSDictionary lockdown = new NSDictionary();
                lockdown.Add("BuildVersion", Device.Info.BuildVersion);
                lockdown.Add("DeviceName", Device.Info.DeviceName);
                lockdown.Add("ProductType", Device.Info.ProductType);
                lockdown.Add("ProductVersion", Device.Info.ProductVersion.ToString());
                lockdown.Add("SerialNumber", Device.Info.SerialNumber);
                lockdown.Add("UniqueDeviceID", Device.Info.UDID);
                lockdown.Add("com.apple.Accessibility", Accessibility);
                lockdown.Add("com.apple.MobileDeviceCrashCopy", new NSDictionary());
                lockdown.Add("com.apple.TerminalFlashr", new NSDictionary());
                lockdown.Add("com.apple.mobile.data_sync", mobile_data);
                lockdown.Add("com.apple.mobile.iTunes.accessories", new NSDictionary());
                lockdown.Add("com.apple.mobile.wireless_lockdown", new NSDictionary());
                // A malformed string here would throw FormatException, which the catch below turns
                // into a false return.
                root.Add("BackupKeyBag", Convert.FromBase64String(backupKeyBag));
                // The timestamp is taken when this runs, converted to UTC. Info.plist and
                // Status.plist take their own separate timestamps, so the three can differ
                // slightly.
                root.Add("Date", DateTime.Now.ToUniversalTime());
                root.Add("IsEncrypted", false);
                root.Add("Lockdown", lockdown);

                // The two layouts get different version pairs, keeping Manifest.plist consistent
                // with the manifest file name chosen in CreateNewBackup.
                if(bManifestDB)
                {
                    root.Add("SystemDomainsVersion", "24.0");
                    root.Add("Version", "10.0");
                }
                else
                {
                    root.Add("SystemDomainsVersion", "12.0");
                    root.Add("Version", "9.0");
                }
                root.Add("WasPasscodeSet", false);
                if (!Directory.Exists(BackupPath))
                {
                    Directory.CreateDirectory(BackupPath);
                }
                string filename = Path.Combine(BackupPath, "Manifest.plist");
                // The existing file is deleted first, so the save writes a new file rather than
                // relying on overwrite behaviour.
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }

                PListHelper.SavePlistFile(root, filename);
            }
            catch (System.Exception ex)
            {
                Loger.WriteLine("CreateManifestPlist failed: " + ex.Message, LogLevel.ERROR);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Marks the backup as new, not full, with a finished snapshot and a new random UUID on
        /// every call. There is no catch here, so an I/O exception leaves OnWork instead of
        /// becoming a false return.
        /// </summary>
        private bool CreateStatusPlist()
        {
            NSDictionary root = new NSDictionary();
            root.Add("BackupState", "new");
            root.Add("Date", DateTime.Now.ToUniversalTime());
            root.Add("IsFullBackup", false);
            root.Add("SnapshotState", "finished");
            root.Add("UUID", Guid.NewGuid().ToString());
            if (bManifestDB)
            {
                root.Add("Version", "3.3");
            }
            else
            {
                root.Add("Version", "2.4");
            }
            if (!Directory.Exists(BackupPath))
            {
                Directory.CreateDirectory(BackupPath);
            }
            string filename = Path.Combine(BackupPath, "Status.plist");
            if (File.Exists(filename))
            {
                File.Delete(filename);
            }
            PListHelper.SavePlistFile(root, filename);
            return true;
        }

        /// <summary>
        /// Writes Info.plist straight into BackupPath from Device.Info. Any exception is logged and
        /// returned as false.
        /// </summary>
        private bool CrateBackupInfo()
        {
            try
            {
                NSDictionary root = new NSDictionary();
                root.Add("Build Version", Device.Info.BuildVersion);
                root.Add("Device Name", Device.Info.DeviceName);
                root.Add("Display Name", Device.Info.DisplayName);
                // A new GUID reduced to 32 uppercase hex digits. For example,
                // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes 3F2504E04F8911D39A0C0305E82C3301.
                root.Add("GUID", Guid.NewGuid().ToString().Replace("-", "").ToUpper());
                root.Add("IMEI", Device.Info.IMEI);
                root.Add("Last Backup Date", DateTime.Now.ToUniversalTime());
                root.Add("Product Type", Device.Info.ProductType);
                root.Add("Product Version", Device.Info.ProductVersion.ToString());
                root.Add("Serial Number", Device.Info.SerialNumber);
                root.Add("Target Identifier", Device.Info.UDID);
                root.Add("Target Type", "Device");
                // The UDID is uppercased here, while Target Identifier above keeps the case the
                // device reported.
                root.Add("Unique Identifier", Device.Info.UDID.ToUpper());
                root.Add("iTunes Version", "10.5.2");
                string filename = Path.Combine(BackupPath, "Info.plist");
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                PListHelper.SavePlistFile(root, filename);
            }
            catch (System.Exception ex)
            {
                Loger.WriteLine("CreateInfoPlist failed: " + ex.Message, LogLevel.ERROR);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Reads only Manifest.plist from the given folder. A missing file returns an empty
        /// BackupDeviceInfo, and each field is filled only when its key exists, so absent keys
        /// leave that field at its default.
        /// </summary>
        public static BackupDeviceInfo ParseiTunesBackup(string backuppath)
        {
            string path = System.IO.Path.Combine(backuppath, "Manifest.plist");
            if (File.Exists(path))
            {
                BackupDeviceInfo backupdeviceinfo = new BackupDeviceInfo();

                var plist = NSPropertyList.FromFile(path);
                if (plist.ContentDict.ContainsKey("IsEncrypted"))
                {
                    backupdeviceinfo.IsEncrypted = plist.ContentDict.TryGetValue("IsEncrypted", false);
                }
                if (plist.ContentDict.ContainsKey("Date"))
                {
                    backupdeviceinfo.Time = plist.ContentDict.TryGetString("Date");
                }
                if (plist.ContentDict.ContainsKey("Applications"))
                {
                    // The Applications dictionary is flattened into an array, one BackupAppInfo
                    // per key.
                    backupdeviceinfo.Apps = GetBackupAppInfo(plist.ContentDict.TryGetDict("Applications", new NSDictionary()));
                }
                if (plist.ContentDict.ContainsKey("Lockdown"))
                {
                    // Only the five identity keys listed below are read from Lockdown; the other
                    // Lockdown entries are ignored.
                    var dict = plist.ContentDict["Lockdown"] as NSDictionary;
                    if (dict.ContainsKey("UniqueDeviceID"))
                    {
                        backupdeviceinfo.UUID = dict.TryGetString("UniqueDeviceID");
                    }
                    if (dict.ContainsKey("SerialNumber"))
                    {
                        backupdeviceinfo.SerialNumber = dict.TryGetString("SerialNumber");
                    }
                    if (dict.ContainsKey("ProductVersion"))
                    {
                        backupdeviceinfo.ProductVersion = dict.TryGetString("ProductVersion");
                    }
                    if (dict.ContainsKey("ProductType"))
                    {
                        backupdeviceinfo.ProductType = dict.TryGetString("ProductType");
                    }
                    if (dict.ContainsKey("DeviceName"))
                    {
                        backupdeviceinfo.DeviceName = dict.TryGetString("DeviceName");
                    }
                }
                return backupdeviceinfo;
            }
            return new BackupDeviceInfo();
        }

        /// <summary>
        /// Returns one BackupAppInfo per key, in the dictionary's key order. It returns an empty
        /// array, never null, when the dictionary is null or has no keys.
        /// </summary>
        private static BackupAppInfo[] GetBackupAppInfo(NSDictionary dicapp)
        {
            List<BackupAppInfo> listappinfo = new List<BackupAppInfo>();

            if (dicapp != null && dicapp.Keys != null && dicapp.Keys.Count>0)
            {
                foreach (string key in dicapp.Keys)
                {
                    BackupAppInfo appinfo = new BackupAppInfo();

                    // A key whose value is not a dictionary falls back to an empty one. Its fields
                    // then come from the TryGetString defaults, with AppId set to the key itself.
                    var thisappinfo = dicapp.TryGetDict(key,new NSDictionary());
                    // AppId falls back to the dictionary key when CFBundleIdentifier is absent.
                    // For example, a "group.x" entry holding only ContainerContentClass yields
                    // AppId "group.x".
                    appinfo.AppId = thisappinfo.TryGetString("CFBundleIdentifier", key);
                    appinfo.ContainerContentClass = thisappinfo.TryGetString("ContainerContentClass");
                    appinfo.AppVersion = thisappinfo.TryGetString("CFBundleVersion");
                    appinfo.Path = thisappinfo.TryGetString("Path");
                    listappinfo.Add(appinfo);
                }
            }
            return listappinfo.ToArray();
        }

        #endregion backup
    }

}
