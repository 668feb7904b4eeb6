using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.IOS.FileProtocol;
using ZALRELIN.Device.IOS.iTunesBackup;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Serialization;
using ZALRELIN.VirtualFS;

namespace ZALRELIN.Device.IOS.Tests
{
    // The rules the jobs rest on, without a device.
    public class RuleTests
    {
        private static readonly DateTime Time = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Local);

        private static MBFileRecord Record(string domain, string path, ushort mode = 0x81A4, long length = 0, string link = null)
        {
            MbdbFileType type = mode >= 0xA000 ? MbdbFileType.Symlink : mode >= 0x8000 ? MbdbFileType.File : MbdbFileType.Folder;
            return new MBFileRecord { Domain = domain, Path = path, Mode = mode, FileType = type, Key = Phone.FileId(domain, path), FileLength = length, LinkTarget = link, inode = 42, TimeModified = Time, TimeCreated = Time };
        }

        // A backup folder with a Manifest.mbdb written by BackupManifestMBDB and, for files, their content under their file ids.
        private static string Backup(params MBFileRecord[] records)
        {
            string dir = Phone.NewDir();
            using (BackupManifestMBDB db = new BackupManifestMBDB(Path.Combine(dir, "Manifest.mbdb"), true))
            {
                db.Clear();
                db.UpdateItems(records);
            }
            foreach (MBFileRecord r in records.Where(r => r.FileType == MbdbFileType.File && r.FileLength > 0))
            {
                File.WriteAllText(Path.Combine(dir, r.Key), r.Path);
            }
            return dir;
        }

        private static readonly MBFileRecord[] Sample =
        {
            Record("HomeDomain", "Library/SMS", 0x41ED), Record("HomeDomain", "Library/SMS/sms.db", length: 1234),
            Record("HomeDomain", "Library/link", 0xA1FF, link: "/var/mobile/x"), Record("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.JPG"),
            Record("AppDomain-net.whatsapp.WhatsApp", "Documents/photo.jpg"), Record("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", "ChatStorage.sqlite"),
        };

        private static readonly Lazy<string> SampleManifest = new Lazy<string>(() => Path.Combine(Backup(Sample), "Manifest.mbdb"));

        [Fact]
        public void Mbdb_ParsesWhatItWrites()
        {
            string file = SampleManifest.Value;
            using (BackupManifestMBDB db = new BackupManifestMBDB(file, false))
            {
                List<MBFileRecord> items = db.GetItems().ToList();
                Assert.Equal(Sample.Select(r => r.Key).OrderBy(k => k), items.Select(r => r.FileId).OrderBy(k => k));
                MBFileRecord sms = db.GetItem(Phone.FileId("HomeDomain", "Library/SMS/sms.db").ToUpperInvariant());
                Assert.Equal(("HomeDomain", "Library/SMS/sms.db", MbdbFileType.File, 1234L, 42u), (sms.Domain, sms.Path, sms.FileType, sms.FileLength, sms.inode));
                Assert.Equal(Time, sms.TimeModified.ToLocalTime());
                MBFileRecord link = items.Single(r => r.Path == "Library/link");
                Assert.Equal((MbdbFileType.Symlink, "/var/mobile/x"), (link.FileType, link.LinkTarget));
                Assert.Equal(MbdbFileType.Folder, items.Single(r => r.Path == "Library/SMS").FileType);
                Assert.Equal(new FileInfo(file).Length - 6, items.Sum(r => r.Recordlen));
            }
            MBFileRecord tagged = Record("HomeDomain", "Library/tagged");
            tagged.PropertyCount = 1;
            tagged.Properties = new[] { new MBFileRecord.Property { Name = "com.apple.assetsd.UUID", Value = new byte[] { 1, 2, 3 } } };
            MBFileRecord created = MBFileRecord.CreateFile("HomeDomain", "Library/created", Time, Time, Time, 0, MbdbProtectionClass.Complete, 0);
            string saved = null;
            // A task cancelled while it saves the manifest still writes whole records.
            Assert.False(AsyncTask.NewTask<object>("save", (task, state) => { task.Cancel(); saved = Backup(tagged, Sample[0], created); return false; }, null, null, null).WaitDone());
            using (BackupManifestMBDB db = new BackupManifestMBDB(Path.Combine(saved, "Manifest.mbdb"), false))
            {
                MBFileRecord read = db.GetItems().Single(r => r.Path == "Library/tagged");
                Assert.Equal("com.apple.assetsd.UUID", read.Properties[0].Name);
                Assert.Equal(new byte[] { 1, 2, 3 }, read.Properties[0].Value);
                Assert.Equal(MbdbProtectionClass.Complete, db.GetItem(created.FileId).ProtectionClass);
            }
            string bad = Path.Combine(Phone.NewDir(), "Manifest.mbdb");
            File.WriteAllBytes(bad, Encoding.ASCII.GetBytes("mbdb\u0004\u0000"));
            Assert.Throws<Exception>(() => new BackupManifestMBDB(bad, false).GetItems().ToList());
        }

        [Fact]
        public void ManifestDbArchive_ClassPointsAtMBFileAndKeepsLinkTarget()
        {
            MBFileRecord[] records = Sample.Append(Record("HomeDomain", "Library/bare-link", 0xA1FF)).ToArray();
            foreach (MBFileRecord record in records)
            {
                NSArray objects = (NSArray)NSPropertyList.FromStream(new MemoryStream(record.GetProperties())).ContentDict["$objects"];
                int mbfile = objects.FindIndex(o => o is NSDictionary d && "MBFile".Equals(d.TryGetString("$classname")));
                Assert.Equal(new NSUID(mbfile), ((NSDictionary)objects[1])["$class"]);
            }
            string file = Path.Combine(Phone.NewDir(), "Manifest.db");
            using (IBackupManifestDB db = BackupManifestDB.Create(file, true))
            {
                db.UpdateItems(records);
            }
            using (IBackupManifestDB db = BackupManifestDB.Create(file, false))
            {
                Assert.Equal("/var/mobile/x", db.GetItem(Phone.FileId("HomeDomain", "Library/link")).LinkTarget);
            }
        }

        [Fact]
        public void Mbdb_DeleteBeforeLoadIsKeptOnSave()
        {
            string file = Path.Combine(Backup(Sample), "Manifest.mbdb");
            string sms = Phone.FileId("HomeDomain", "Library/SMS/sms.db");
            using (BackupManifestMBDB db = new BackupManifestMBDB(file, false))
            {
                db.BeginUpdate();
                db.DeleteItem(sms);
                db.UpdateItem(Record("HomeDomain", "Library/new.txt"));
                Assert.Null(db.GetItem(sms));
                Assert.NotNull(db.GetItem(Phone.FileId("HomeDomain", "Library/new.txt")));
                Assert.Null(db.Files.GetValueOrDefault(sms));
                db.EndUpdate();
            }
            using (BackupManifestMBDB db = new BackupManifestMBDB(file, false))
            {
                Assert.Null(db.GetItem(sms));
                Assert.NotNull(db.GetItem(Phone.FileId("HomeDomain", "Library/new.txt")));
                Assert.Equal(Sample.Length, db.GetItems().Count());
            }
        }

        [Theory]
        [InlineData("HomeDomain", BackupPathMatchType.Exact, MbdbFileType.All, null, null, 3)]
        [InlineData("homedomain", BackupPathMatchType.Exact, MbdbFileType.All, null, null, 0)]
        [InlineData("HomeDomain", BackupPathMatchType.Exact, MbdbFileType.File, "Library/SMS", null, 1)]
        [InlineData("HomeDomain", BackupPathMatchType.Exact, MbdbFileType.Folder | MbdbFileType.Symlink, "Library", null, 2)]
        [InlineData("AppDomain", BackupPathMatchType.StartFuzzy, MbdbFileType.File, null, null, 2)]
        [InlineData("whatsapp", BackupPathMatchType.Fuzzy, MbdbFileType.All, null, null, 2)]
        [InlineData("Domain", BackupPathMatchType.EndFuzzy, MbdbFileType.All, ".db", null, 1)]
        [InlineData("WhatsApp", BackupPathMatchType.EndFuzzy, MbdbFileType.File, null, "JPG", 1)]
        [InlineData("HomeDomain", BackupPathMatchType.Exact, MbdbFileType.All, null, "plist", 0)]
        [InlineData(null, BackupPathMatchType.StartFuzzy, MbdbFileType.File, "Library", null, 1)]
        public void Mbdb_SearchMatchesDomainTypePathAndExtension(string domain, BackupPathMatchType domainMatch, MbdbFileType type, string path, string ext, int count)
        {
            BackupSearchRole role = new BackupSearchRole(domain, type, path, ext == null ? null : new[] { ext }) { DomainMatchType = domainMatch };
            role.PathMatchType = path != null && path.StartsWith(".") ? BackupPathMatchType.EndFuzzy : BackupPathMatchType.StartFuzzy;
            using (BackupManifestMBDB db = new BackupManifestMBDB(SampleManifest.Value, false))
            {
                Assert.Equal(count, db.SearchItems(role).Count());
                Assert.Equal(count + 1, db.SearchItems(role, new BackupSearchRole("CameraRollDomain", BackupPathMatchType.Exact)).Count());
                Assert.Equal(Sample.Length, db.SearchItems(null).Count());
            }
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("ab/cdef", true)]
        [InlineData("a..b/..c", true)]
        [InlineData("..", false)]
        [InlineData("ab/../../x", false)]
        [InlineData("ab\\..\\x", false)]
        public void IsWithinBackupFolder_RefusesParentSteps(string path, bool within)
        {
            MethodInfo rule = typeof(BaseBackupTask).GetMethod("IsWithinBackupFolder", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(within, rule.Invoke(null, new object[] { path }));
        }

        // Runs BaseBackupTask.MessageLoop over a socket whose other end the test drives as the device would.
        private sealed class Loop : BaseBackupTask
        {
            private readonly BackupService service;

            private Loop(AMDevice device, string dir, BackupService service)
                : base(device, new MutableDirectoryInfo(dir), BackupRestoreMode.Backup, null, null)
            {
                this.service = service;
            }

            public static ServiceSocket Start(string dir, out Loop loop)
            {
                TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Socket host = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                host.Connect(listener.LocalEndpoint);
                ServiceSocket device = new ServiceSocket(listener.AcceptSocket()) { ReceiveTimeout = 10000 };
                listener.Stop();
                AMDevice amDevice = new AMDevice("PEER");
                BackupService service = new BackupService(amDevice);
                typeof(Service).GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service, new ServiceSocket(host));
                loop = new Loop(amDevice, dir, service);
                loop.Start();
                return device;
            }

            protected override bool OnWork(object workUserState)
            {
                return this.MessageLoop(this.service);
            }
        }

        private static NSArray Message(params object[] items)
        {
            NSArray array = new NSArray();
            array.AddRange(items);
            return array;
        }

        private static NSArray Ask(ServiceSocket device, params object[] message)
        {
            Assert.True(device.SendPlist(Message(message), NSPropertyListFormat.Binary));
            NSArray reply = device.ReceivePlist().ContentArray;
            Assert.Equal("DLMessageStatusResponse", reply[0]);
            return reply;
        }

        private static void Packet(ServiceSocket device, byte[] data)
        {
            device.SendPacket(data, 0, data.Length);
        }

        [Fact]
        public void MessageLoop_ServesDLMessagesInsideBackupFolder()
        {
            string root = Phone.NewDir(), dir = Path.Combine(root, "backup");
            File.WriteAllText(Path.Combine(root, "outside.txt"), "keep");
            Loop loop;
            ServiceSocket device = Loop.Start(dir, out loop);
            Ask(device, "DLMessageCreateDirectory", "PEER", new NSDictionary(), 1.0);
            Ask(device, "DLMessageCreateDirectory", "PEER/ab", new NSDictionary(), 2.0);
            Ask(device, "DLMessageCreateDirectory", "PEER/../escape", new NSDictionary(), 3.0);
            Assert.True(Directory.Exists(Path.Combine(dir, "ab")));
            Assert.False(Directory.Exists(Path.Combine(root, "escape")));

            Assert.True(device.SendPlist(Message("DLMessageUploadFiles", new NSDictionary(), 10.0, 30L), NSPropertyListFormat.Binary));
            foreach (string name in new[] { "PEER/ab/abcdef", "PEER/../evil", "PEER/Manifest.mbdb" })
            {
                Packet(device, Encoding.UTF8.GetBytes("/var/mobile/" + name));
                Packet(device, Encoding.UTF8.GetBytes(name));
                Packet(device, new byte[] { 0x0C }.Concat(Encoding.UTF8.GetBytes("content of " + name)).ToArray());
                Packet(device, new byte[] { 0 });
            }
            Packet(device, new byte[0]);
            Assert.Equal(0L, Convert.ToInt64(device.ReceivePlist().ContentArray[1]));
            Assert.Equal("content of PEER/ab/abcdef", File.ReadAllText(Path.Combine(dir, "ab/abcdef")));
            Assert.False(File.Exists(Path.Combine(root, "evil")));

            NSDictionary move = new NSDictionary();
            move["PEER/ab/abcdef"] = "PEER/cd/moved";
            Ask(device, "DLMessageMoveItems", move, new NSDictionary(), 40.0);
            Ask(device, "DLMessageCopyItem", "PEER/cd/moved", "PEER/copy", new NSDictionary(), 45.0);
            Assert.True(File.Exists(Path.Combine(dir, "copy")));
            Ask(device, "DLMessageRemoveItems", Message("PEER/copy", "PEER/../outside.txt"), new NSDictionary(), 50.0);
            Assert.Equal(new[] { "cd/moved" }, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(dir, f)).Where(f => f.StartsWith("c")));
            Assert.True(File.Exists(Path.Combine(root, "outside.txt")));

            NSDictionary contents = (NSDictionary)Ask(device, "DLContentsOfDirectory", "PEER/cd", new NSDictionary(), 55.0)[3];
            Assert.Equal(25L, Convert.ToInt64(((NSDictionary)contents["moved"])["DLFileSize"]));
            Assert.Empty((NSDictionary)Ask(device, "DLContentsOfDirectory", "PEER/..", new NSDictionary(), 56.0)[3]);
            Assert.Equal(549755813888L, Convert.ToInt64(Ask(device, "DLMessageGetFreeDiskSpace", new NSDictionary(), 57.0)[3]));

            string[] wanted = { "PEER/cd/moved", "PEER/Manifest.mbdb", "PEER/cd/moved", "PEER/Manifest.mbdb", "PEER/../outside.txt" };
            Assert.True(device.SendPlist(Message("DLMessageDownloadFiles", Message(wanted), new NSDictionary(), 60.0), NSPropertyListFormat.Binary));
            List<string> sent = new List<string>(), refused = new List<string>();
            string current = null;
            for (byte[] packet; (packet = device.ReceivePacket()).Length > 0;)
            {
                if (current == null)
                {
                    current = Encoding.UTF8.GetString(packet);
                }
                else if (packet[0] != 0x0C)
                {
                    (packet[0] == 0 ? sent : refused).Add(current);
                    current = null;
                }
            }
            Assert.Equal(wanted.Take(4), sent);
            Assert.Equal(new[] { "PEER/../outside.txt" }, refused);
            Assert.Equal("DLMessageStatusResponse", device.ReceivePlist().ContentArray[0]);

            NSDictionary result = new NSDictionary();
            result["MessageName"] = "Response";
            result["ErrorCode"] = 205L;
            Assert.True(device.SendPlist(Message("DLMessageProcessMessage", result), NSPropertyListFormat.Binary));
            Assert.Equal("DLMessageDisconnect", device.ReceivePlist().ContentArray[0]);
            Assert.True(loop.WaitDone());
            Assert.Equal(205, loop.ErrorCode);
        }

        [Theory]
        [InlineData(0, "", true, 0)]
        [InlineData(0, "No backup password set when required by device management", false, 207)]
        [InlineData(0, "Invalid password when restoring encrypted backup", false, -1)]
        [InlineData(205, "partial restore", false, 205)]
        [InlineData(11, "Could not write Status.plist", true, 11)]
        [InlineData(22, "", false, 22)]
        [InlineData(1, "Encrypted backup MDM setting is on", false, 22)]
        [InlineData(105, "Insufficient free disk space", false, 105)]
        public void MessageLoop_ProcessMessageErrorCodes(long code, string text, bool success, int errorCode)
        {
            Loop loop;
            ServiceSocket device = Loop.Start(Phone.NewDir(), out loop);
            NSDictionary result = new NSDictionary();
            result["MessageName"] = "Response";
            result["ErrorCode"] = code;
            result["ErrorDescription"] = text;
            Assert.True(device.SendPlist(Message("DLMessageProcessMessage", result), NSPropertyListFormat.Binary));
            Assert.Equal("DLMessageDisconnect", device.ReceivePlist().ContentArray[0]);
            Assert.Equal(success, loop.WaitDone());
            Assert.Equal(errorCode, loop.ErrorCode);
        }

        [Fact]
        public void CustomRestoreFilter_AddsChosenContentAndTheirFolders()
        {
            MBFileRecord[] records =
            {
                Record("HomeDomain", "Library/SMS/sms.db", length: 1), Record("HomeDomain", "library/sms/Attachments/a.jpg", length: 1),
                Record("HomeDomain", "Library/SMS/missing.jpg"), Record("HomeDomain", "Library/Notes/notes.sqlite", length: 1),
                Record("AppDomain-net.whatsapp.WhatsApp", "Documents/a.txt", length: 1), Record("AppDomain-jp.naver.line", "Documents/x.txt", length: 1),
                Record("AppDomain-jp.naver.line", "Library/Preferences/jp.naver.line.plist", length: 1), Record("AppDomain-com.other", "Documents/x.txt", length: 1),
            };
            CustomRestoreFilter filter = new CustomRestoreFilter(Backup(records), CustomContentTypes.Messages | CustomContentTypes.WhatsApp | CustomContentTypes.Line, null, null);
            Assert.True(filter.WaitDone());
            Dictionary<string, MBFileRecord> chosen = filter.FilterRecords;
            Assert.Equal(new[] { true, true, false, false, true, true, false, false }, records.Select(r => chosen.ContainsKey(r.Key)));
            foreach (string dir in new[] { "Library/SMS", "Library", string.Empty })
            {
                Assert.Equal(MbdbFileType.Folder, chosen[Phone.FileId("HomeDomain", dir)].FileType);
            }
            Assert.Equal(MbdbFileType.Folder, chosen[Phone.FileId("AppDomain-jp.naver.line", "Documents")].FileType);
            Assert.False(chosen.ContainsKey(Phone.FileId("AppDomain-com.other", "Documents")));
        }

        [Theory]
        [InlineData("KeychainDomain", "keychain-backup.plist", true)]
        [InlineData("HomeDomain", "Library/SMS/sms.db", true)]
        [InlineData("HomeDomain", "Library/SMSBackup/sms.db", false)]
        [InlineData("AppDomain-net.whatsapp.WhatsApp", "Library/Preferences/a.plist", true)]
        [InlineData("AppDomainPlugin-net.whatsapp.WhatsApp.Intents", "a.plist", true)]
        [InlineData("AppDomainPlugin-net.whatsapp.WhatsAppX", "a.plist", false)]
        [InlineData("AppDomainGroup-group.net.whatsapp.WhatsApp.shared", "ChatStorage.sqlite", true)]
        [InlineData("AppDomainGroup-group.other", "ChatStorage.sqlite", false)]
        [InlineData("AppDomain-com.other", "Documents/pic.JPG", true)]
        [InlineData("AppDomain-com.other", "Documents/notes.txt", false)]
        [InlineData("MediaDomain", "Media/pic.jpg", false)]
        public void CustomBackupFilter_ChoosesByIdDirAppAndMedia(string domain, string path, bool wanted)
        {
            CustomBackupFilter filter = new CustomBackupFilter();
            filter.AddFilterFile(Phone.FileId("KeychainDomain", "keychain-backup.plist").ToUpperInvariant());
            filter.AddFilterDir("/mobile/Library/SMS");
            filter.AddFilterAppIds("net.whatsapp.WhatsApp");
            filter.AddFilterAppGroupIds("group.net.whatsapp.WhatsApp.shared");
            filter.AddFilterAppMediaType(MediaType.Image);
            Assert.Equal(wanted, filter.OnCheckIncBackupFile(Record(domain, path)));
        }

        [Theory]
        [InlineData("CPID:8010 CPRV:11 BDID:0C ECID:001A2B3C4D5E6F70 SRNM:[F17ABC]", 0x8010, 12, 0x1A2B3C4D5E6F70L, "iPhone9,3", "d101ap", "F17ABC")]
        [InlineData("ecid:ABC cpid:8960 IBFL:3C bdid:2", 0x8960, 2, 0xABCL, "iPhone6,2", "n53ap", null)]
        [InlineData("CPID:8010 BDID:63 ECID:zz", 0x8010, 0x63, 0L, "", null, null)]
        public void RecoveryModeInfo_ParsesSerialString(string serial, int chip, int board, long ecid, string productType, string hardwareModel, string serialNumber)
        {
            using (IOSUSBConnection connection = new IOSUSBConnection(new USBDeviceBaseInfo("rec", "rec", new DeviceNodeInfo("rec", 0x1281, serial))))
            {
                IRecoveryModeInfo info = ((IIOSDeviceConnection)connection).RecoveryModeInfo;
                Assert.Equal((chip, board, ecid, productType, hardwareModel, serialNumber), (info.ChipId, info.BoardId, info.UniqueChipID, info.ProductType, info.HardwareModel, info.SerialNumber));
            }
        }
    }

    // The connection rules that need the stand-in device: usbmuxd protocol version, pairing and unlock states.
    [Collection("device")]
    public class ConnectionRuleTests
    {
        [Fact]
        public void DeviceListener_SwitchesFromBinaryToPlistProtocol()
        {
            Phone.Run(p =>
            {
                USBMuxdClient.ProtocolVersion = 0;
                try
                {
                    Assert.True(DeviceListener.Start(p.Host));
                    Assert.Equal(1, USBMuxdClient.ProtocolVersion);
                    Assert.True(p.Host.WaitTaskDone(DeviceListener.AddWait(p.UDID, null, null), 15000));
                }
                finally
                {
                    USBMuxdClient.ProtocolVersion = 1;
                }
            }, connect: false);
        }

        [Theory]
        [InlineData(true, false, true, "NeedUnlock", DeviceConnectionStatus.Ready)]
        [InlineData(false, true, false, "UserDeniedAuth", DeviceConnectionStatus.UserDeniedPairing)]
        public void WaitReady_WaitsForUnlockAndStopsOnDeniedPairing(bool locked, bool denyPairing, bool ready, string step, DeviceConnectionStatus status)
        {
            Phone.Run(p =>
            {
                Assert.Equal(ready, p.Ready);
                Assert.Contains(step, p.Steps);
                Assert.Equal(status, p.Connection.Status);
                Assert.Equal(ready, File.Exists(Path.Combine(p.Data, "PairRecords", p.UDID + ".plist")));
            }, locked: locked, denyPairing: denyPairing);
        }
    }
}
