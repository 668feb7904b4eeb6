using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.IOS.iTunesBackup;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Device.IOS.Protocols.Location;
using ZALRELIN.Device.IOS.Protocols.Screenshotr;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Tests
{
    // One test per job, run through the connection as the example host runs it.
    [Collection("device")]
    public class JobTests
    {
        private static readonly string Sms = Phone.FileId("HomeDomain", "Library/SMS/sms.db");
        private static readonly string Contacts = Phone.FileId("HomeDomain", "Library/AddressBook/AddressBook.sqlitedb");
        private static readonly string WaPhoto = Phone.FileId("AppDomain-net.whatsapp.WhatsApp", "Documents/photo.jpg");

        private static string Backup(Phone p)
        {
            string dir = Path.Combine(p.Dir, "backup");
            Assert.True(Phone.Done(p.Connection.Backup(ExpectTaskState.Completed, dir, null, null)));
            return dir;
        }

        private static string Item(string dir, string id)
        {
            string nested = Path.Combine(dir, id.Substring(0, 2), id);
            return File.Exists(nested) ? nested : Path.Combine(dir, id);
        }

        private static string State(Phone p, string key)
        {
            string file = Path.Combine(p.Data, "State.plist");
            return File.Exists(file) ? NSPropertyList.FromFile(file).ContentDict.TryGetString(key) : null;
        }

        [Fact]
        public void Devices_ListedThenDetached()
        {
            Phone.Run(p =>
            {
                bool detached = false;
                AMDeviceListChangeEventHandler onDetached = e => detached |= e.Id.UDID == p.UDID;
                DeviceListener.Detached += onDetached;
                try
                {
                    Assert.True(DeviceListener.Start(p.Host));
                    Assert.True(p.Host.WaitTaskDone(DeviceListener.AddWait(p.UDID, null, null), 15000));
                    Assert.True(Phone.Done(DeviceListener.PullDevices(null, null)));
                    Assert.Equal(new[] { p.UDID }, DeviceListener.Devices.ToArray().Select(d => d.UDID));
                    p.Fake.Dispose();
                    for (int i = 0; i < 50 && !detached; i++)
                    {
                        p.Host.Sleep(100);
                    }
                    Assert.True(detached);
                    Assert.Null(DeviceListener.Devices.FindDevice(p.UDID));
                }
                finally
                {
                    DeviceListener.Detached -= onDetached;
                }
            }, connect: false);
        }

        [Fact]
        public void Connect_PairsAndReadsIdentity()
        {
            Phone.Run(p =>
            {
                Assert.True(p.Ready);
                Assert.Equal(DeviceConnectionStatus.Ready, p.Connection.Status);
                Assert.Contains("NeedAuth", p.Steps);
                Assert.True(File.Exists(Path.Combine(p.Data, "PairRecords", p.UDID + ".plist")));
                NSDictionary id = NSPropertyList.FromFile(Path.Combine(p.Data, "Device.plist")).ContentDict;
                IRecoveryModeInfo info = ((IIOSDeviceConnection)p.Connection).RecoveryModeInfo;
                Assert.Equal(id.TryGetValue("UniqueChipID", 0L), info.UniqueChipID);
                Assert.Equal(id.TryGetValue("ChipID", 0), info.ChipId);
                Assert.Equal(id.TryGetString("SerialNumber"), info.SerialNumber);
                Assert.Equal("Fake iPhone", p.Connection.DeviceInfo.FriendlyName);
                Assert.Equal(new Version(14, 8), p.Connection.DeviceInfo.OSVersion);
                Assert.True((p.Connection.ConnectPrepareCheck() & DeviceConnectPrepareStatus.Ready) != 0);
                // A wait for the media node, which this device never shows, ends when it is cancelled.
                AsyncTask mtp = AsyncTask.NewTask<object>("mtp", (task, state) => p.Connection.WaitReady(task, WaitReadyState.WaitMtpReady, IntPtr.Zero, new ConnectionOptions()), null, null, null);
                mtp.StartInThread();
                p.Host.Sleep(3000);
                mtp.Cancel();
                Assert.True(System.Threading.Tasks.Task.Run(mtp.WaitDone).Wait(5000));
            });
        }

        [Fact]
        public void PairRecord_ReadDeleteSave()
        {
            Phone.Run(p =>
            {
                PairRecordData record = UserPref.ReadPairRecord(p.UDID);
                string buid;
                Assert.True(UserPref.ReadSystemBuid(out buid));
                Assert.Equal(buid, record.ToPList(false).TryGetString("SystemBUID"));
                Assert.Equal(buid, File.ReadAllText(Path.Combine(p.Data, "SystemBUID")).Trim());
                string file = Path.Combine(p.Data, "PairRecords", p.UDID + ".plist");
                Assert.True(UserPref.DeletePairRecord(p.UDID));
                Assert.False(File.Exists(file));
                Assert.Null(UserPref.ReadPairRecord(p.UDID));
                Assert.True(UserPref.SavePairRecord(p.UDID, record));
                Assert.Equal(record.ToPList(false).TryGetString("HostID"), UserPref.ReadPairRecord(p.UDID).ToPList(false).TryGetString("HostID"));
            });
        }

        [Fact]
        public void FullBackup_HoldsDeviceFilesAndRecords()
        {
            Phone.Run(p =>
            {
                string dir = Backup(p);
                Assert.Equal(File.ReadAllBytes(Path.Combine(p.Data, "Domains/HomeDomain/Library/SMS/sms.db")), File.ReadAllBytes(Path.Combine(dir, Sms.Substring(0, 2), Sms)));
                Assert.Equal(p.UDID.ToUpper(), NSPropertyList.FromFile(Path.Combine(dir, "Info.plist")).ContentDict.TryGetString("Unique Identifier"));
                Assert.True(File.Exists(Path.Combine(dir, "Status.plist")));
                using (IBackupManifestDB db = BackupManifestDB.Create(Path.Combine(dir, "Manifest.db"), false))
                {
                    Assert.Equal("Library/SMS/sms.db", db.GetItem(Sms).Path);
                    Assert.Equal(MbdbFileType.File, db.GetItem(WaPhoto).FileType);
                    Assert.Equal(new[] { Sms }, db.SearchItems(new BackupSearchRole(null, MbdbFileType.File, "Library/SMS")).Select(r => r.FileId));
                    Assert.Equal(Directory.GetFiles(Path.Combine(p.Data, "Domains"), "*", SearchOption.AllDirectories).Length, db.GetItems().Count(r => r.FileType == MbdbFileType.File));
                }
            });
        }

        [Fact]
        public void CustomBackup_HoldsOnlyChosenContent()
        {
            Phone.Run(p =>
            {
                string dir = Path.Combine(p.Dir, "custom");
                ICustomBackupTask task = p.Connection.CustomBackup(ExpectTaskState.Created, new MutableDirectoryInfo(dir), null, null, true);
                task.AddContentFilter(CustomContentTypes.Messages);
                task.AddFilterAppId("net.whatsapp.WhatsApp");
                Assert.True(Phone.Done(task));
                Assert.True(File.Exists(Item(dir, Sms)));
                Assert.True(File.Exists(Item(dir, WaPhoto)));
                Assert.False(File.Exists(Item(dir, Contacts)));
                Assert.False(File.Exists(Item(dir, Phone.FileId("CameraRollDomain", "Media/DCIM/100APPLE/IMG_0001.JPG"))));
                string apps = Path.Combine(p.Dir, "apps");
                task = p.Connection.CustomBackup(ExpectTaskState.Created, new MutableDirectoryInfo(apps), null, null, true);
                task.AddFilterAppId("net.whatsapp.WhatsApp");
                Assert.True(Phone.Done(task));
                Assert.True(File.Exists(Item(apps, WaPhoto)));
                Assert.False(File.Exists(Item(apps, Sms)));
            });
        }

        [Fact]
        public void Restore_PutsBackupContentBack()
        {
            Phone.Run(p =>
            {
                string sms = Path.Combine(p.Data, "Domains/HomeDomain/Library/SMS/sms.db");
                byte[] original = File.ReadAllBytes(sms);
                string dir = Backup(p);
                File.WriteAllText(sms, "changed");
                File.WriteAllText(Path.Combine(p.Data, "Domains/HomeDomain/extra.txt"), "not in the backup");
                Assert.False(Phone.Done(p.Connection.Restore(ExpectTaskState.Completed, p.Dir, null, null, null)));
                Assert.True(Phone.Done(p.Connection.Restore(ExpectTaskState.Completed, dir, null, null, null)));
                Assert.Equal(original, File.ReadAllBytes(sms));
                Assert.False(File.Exists(Path.Combine(p.Data, "Domains/HomeDomain/extra.txt")));
            });
        }

        [Fact]
        public void CustomRestore_RestoresOnlyChosenContent()
        {
            Phone.Run(p =>
            {
                string sms = Path.Combine(p.Data, "Domains/HomeDomain/Library/SMS/sms.db");
                string contacts = Path.Combine(p.Data, "Domains/HomeDomain/Library/AddressBook/AddressBook.sqlitedb");
                byte[] original = File.ReadAllBytes(sms);
                string dir = Backup(p);
                File.WriteAllText(sms, "changed");
                File.WriteAllText(contacts, "changed");
                Assert.True(Phone.Done(p.Connection.CustomRestore(dir, null, CustomContentTypes.Messages, null, null)));
                Assert.Equal(original, File.ReadAllBytes(sms));
                Assert.Equal("changed", File.ReadAllText(contacts));
            });
        }

        [Fact]
        public void Reset_EraseEmptiesDevice()
        {
            Phone.Run(p =>
            {
                Assert.True(Phone.Done(p.Connection.Reset(ExpectTaskState.Completed, null, AppleResetOptions.EraseAllContentAndSettings, null, null)));
                Assert.Empty(Directory.GetFiles(Path.Combine(p.Data, "Domains"), "*", SearchOption.AllDirectories));
            });
        }

        [Fact]
        public void BackupPassword_SetChangeCheckClear()
        {
            Phone.Run(p =>
            {
                Assert.False(Phone.Done(p.Connection.CheckBackupPassword(ExpectTaskState.Completed, null, null)));
                Assert.True(Phone.Done(p.Connection.ChangeBackupPassword(ExpectTaskState.Completed, null, "one", null, null)));
                Assert.Equal("one", State(p, "BackupPassword"));
                Assert.True(Phone.Done(p.Connection.CheckBackupPassword(ExpectTaskState.Completed, null, null)));
                AsyncTask wrong = (AsyncTask)p.Connection.ChangeBackupPassword(ExpectTaskState.Completed, "bad", "two", null, null);
                Assert.False(wrong.WaitDone());
                Assert.Equal(207, wrong.ErrorCode);
                Assert.True(Phone.Done(p.Connection.ChangeBackupPassword(ExpectTaskState.Completed, "one", "two", null, null)));
                Assert.Equal("two", State(p, "BackupPassword"));
                Assert.True(Phone.Done(new BackupCheckPasswordTask(p.Device, "two", "two", null, null).Start(ExpectTaskState.Completed)));
                Assert.True(Phone.Done(p.Connection.ClearBackupPassword(ExpectTaskState.Completed, null, null)));
                Assert.Null(State(p, "BackupPassword"));
                Assert.False(Phone.Done(p.Connection.CheckBackupPassword(ExpectTaskState.Completed, null, null)));
            });
        }

        [Fact]
        public void BackupInfo_ReadsFolder()
        {
            Phone.Run(p =>
            {
                string dir = Backup(p);
                Assert.True(p.Connection.CheckIsBackup(new MutableDirectoryInfo(dir)));
                File.Delete(Path.Combine(dir, "Manifest.db"));
                Assert.False(p.Connection.CheckIsBackup(new MutableDirectoryInfo(dir)));
                BackupDeviceInfo info = p.Connection.GetiTunesBackup(dir);
                Assert.Equal(p.UDID, info.UUID);
                Assert.Equal("Fake iPhone", info.DeviceName);
                Assert.Equal("14.8", info.ProductVersion);
                Assert.False(info.IsEncrypted);
                Assert.Contains(info.Apps, a => a.AppId == "net.whatsapp.WhatsApp");
            });
        }

        [Fact]
        public void IsAppInstalled_WithVersion()
        {
            Phone.Run(p =>
            {
                string version;
                Assert.True(p.Connection.IsAppInstalled(CustomContentTypes.WhatsApp, out version));
                Assert.Equal("2.21.10", version);
                Assert.False(p.Connection.IsAppInstalled(CustomContentTypes.WeChat, out version));
            });
        }

        [Fact]
        public void Shutdown_RestartComesBackThenRecoveryLeaves()
        {
            Phone.Run(p =>
            {
                int id = p.Device.Id;
                Assert.True(p.Connection.Shutdown(p.Host, DeviceShutdownKind.Restart));
                p.Host.Sleep(1500);
                Assert.Null(DeviceListener.Devices.FindDevice(p.UDID));
                Assert.True(p.Host.WaitTaskDone(DeviceListener.AddWait(p.UDID, null, null), 10000));
                Assert.NotEqual(id, DeviceListener.Devices.FindDevice(p.UDID).Id);
                p.Host.Sleep(500);
                Assert.True(p.Connection.Shutdown(p.Host, DeviceShutdownKind.Recovery));
                p.Host.Sleep(1500);
                Assert.Null(DeviceListener.Devices.FindDevice(p.UDID));
            });
        }

        [Fact]
        public void DeveloperMode_DownloadsAndMountsImage()
        {
            string zip = Path.Combine(Phone.Root, "appdata", "Developer", "14.8.zip");
            File.Delete(zip);
            using (Phone.ImageServer())
            {
                Phone.Run(p =>
                {
                    Assert.False(new CheckDeveloperTask(p.Device, null, null).IsDeveloper);
                    Assert.True(Phone.Done(new DeveloperModeTask(p.Device, DeveloperDo.InDeveloper, null, null).Start(ExpectTaskState.Completed)));
                    Assert.True(File.Exists(zip));
                    Assert.True(new CheckDeveloperTask(p.Device, null, null).IsDeveloper);
                    Assert.True(Phone.Done(new DeveloperModeTask(p.Device, DeveloperDo.OutDeveloper, null, null).Start(ExpectTaskState.Completed)));
                    p.Host.Sleep(1000);
                    Assert.True(p.Host.WaitTaskDone(DeviceListener.AddWait(p.UDID, null, null), 10000));
                    Assert.False(new CheckDeveloperTask(p.Device, null, null).IsDeveloper);
                });
            }
        }

        [Fact]
        public void Screenshot_IsPng()
        {
            using (Phone.ImageServer())
            {
                Phone.Run(p =>
                {
                    ScreenshotrTask task = new ScreenshotrTask(p.Device, null, null);
                    Assert.True(Phone.Done(task.Start(ExpectTaskState.Completed)));
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, task.ScreenImage.Take(8).ToArray());
                });
            }
        }

        [Fact]
        public void Afc_FilesRoundTrip()
        {
            Phone.Run(p =>
            {
                AFCFileService fs = p.Device.FileService;
                byte[] data = RandomNumberGenerator.GetBytes(300000);
                string local = Path.Combine(p.Dir, "in.bin"), back = Path.Combine(p.Dir, "out.bin");
                File.WriteAllBytes(local, data);
                Assert.True(fs.CreateDirectory("/Test/Sub"));
                Assert.True(fs.PutFile("/Test/a.bin", local, null, null).WaitDone());
                Assert.True(fs.DirectoryExists("/Test/Sub"));
                Assert.False(fs.DirectoryExists("/Test/a.bin"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(p.Data, "Media/Test/a.bin")));
                Assert.Equal(data.Length, fs.GetFileInfo("/Test/a.bin").Length);
                Assert.Equal(Convert.ToHexString(SHA1.HashData(data)), fs.GetFileHash("/Test/a.bin", System.Security.Authentication.HashAlgorithmType.Sha1), StringComparer.OrdinalIgnoreCase);
                Assert.True(fs.Copy("/Test/a.bin", "/Test/Sub/b.bin", true));
                File.WriteAllText(Path.Combine(p.Data, "Media/Test/kept.txt"), "kept");
                Assert.False(fs.Copy("/Test/a.bin", "/Test/kept.txt", false));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(p.Data, "Media/Test/kept.txt")));
                Assert.True(fs.DeleteFile("/Test/kept.txt"));
                Assert.True(fs.Rename("/Test/Sub/b.bin", "c.bin"));
                Assert.True(fs.Move("/Test/Sub/c.bin", "/Test/d.bin"));
                fs.MakeLink("/Test/link", "/Test/d.bin", FileSystemType.File, FileLinkType.Symbol);
                Assert.Equal(new[] { "Sub", "a.bin", "d.bin", "link" }, fs.GetItems("/Test").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
                Assert.Equal(new[] { "a.bin", "d.bin" }, fs.GetFilesInfo(null, "/Test", FileSystemType.File, false).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(fs.GetFile("/Test/d.bin", back, null, null).WaitDone());
                Assert.Equal(data, File.ReadAllBytes(back));
                Assert.False(fs.GetFile("/Test/none", back, null, null).WaitDone());
                Assert.False(fs.PutFile("/Test/d.bin", Path.Combine(p.Dir, "none"), null, null).WaitDone());
                Assert.True(File.Exists(back) && fs.FileExists("/Test/d.bin"));
                Assert.True(fs.DeleteFile("/Test/a.bin"));
                Assert.True(fs.DeleteDirectory("/Test/Sub"));
                Assert.False(File.Exists(Path.Combine(p.Data, "Media/Test/a.bin")));
                Assert.False(fs.GetItemInfo("/Test/none", AFCFileType.Unknown).Exists);
                // A move cancelled while it copies keeps its source.
                File.WriteAllBytes(local, new byte[32 << 20]);
                Assert.True(fs.PutFile("/Test/big.bin", local, null, null).WaitDone());
                AsyncTask move = (AsyncTask)fs.MoveFile("/Test/big.bin", "/Test/moved.bin", false, null, null);
                for (int i = 0; i < 10000 && !File.Exists(Path.Combine(p.Data, "Media/Test/moved.bin")); i++)
                {
                    System.Threading.Thread.Sleep(1);
                }
                move.Cancel();
                Assert.False(move.WaitDone());
                Assert.True(File.Exists(Path.Combine(p.Data, "Media/Test/big.bin")));
                NSDictionary info;
                Assert.Equal(AFCErrorCode.Success, fs.GetDeviceInfo(out info));
                Assert.True(info.TryGetValue("FSTotalBytes", 0L) > 0);
            });
        }

        [Fact]
        public void Manifest_ReadSearchDeleteRebuild()
        {
            Phone.Run(p =>
            {
                string dir = Backup(p);
                string mbdb = Path.Combine(dir, "Manifest.mbdb"), db = Path.Combine(dir, "Manifest.db");
                List<MBFileRecord> records;
                using (IBackupManifestDB manifest = BackupManifestDB.Create(mbdb, false))
                {
                    records = manifest.GetItems().ToList();
                    Assert.Contains(records, r => r.FileId == Sms && r.Path == "Library/SMS/sms.db");
                    Assert.Equal(new[] { WaPhoto }, manifest.SearchItems(new BackupSearchRole("AppDomain-net.whatsapp.WhatsApp", MbdbFileType.File, "Documents", "jpg")).Select(r => r.FileId));
                    Assert.Equal(records.Count, manifest.Files.Count);
                    MBFileRecord photo = manifest.GetItem(WaPhoto);
                    photo.FileLength = 7;
                    manifest.BeginUpdate();
                    Assert.True(manifest.DeleteItem(Sms));
                    manifest.UpdateItem(photo);
                    manifest.EndUpdate();
                }
                using (IBackupManifestDB manifest = BackupManifestDB.Create(mbdb, false))
                {
                    Assert.Null(manifest.GetItem(Sms));
                    Assert.Equal(7, manifest.GetItem(WaPhoto).FileLength);
                    Assert.Equal(records.Count - 1, manifest.Files.Count);
                }
                Assert.True(Phone.Done(MbdbFileRebuildTask.GetRebuildTask(new MutableFileInfo(mbdb), records, true).Start(ExpectTaskState.Completed)));
                Assert.True(Phone.Done(MbdbFileRebuildTask.GetRebuildTask(new MutableFileInfo(db), records, true).Start(ExpectTaskState.Completed)));
                foreach (string file in new[] { mbdb, db })
                {
                    using (IBackupManifestDB manifest = BackupManifestDB.Create(file, false))
                    {
                        Assert.Equal(records.Count, manifest.Files.Count);
                        Assert.Equal("Library/SMS/sms.db", manifest.GetItem(Sms).Path);
                    }
                }
            }, ios: "9.3");
        }

        [Fact]
        public void EncryptDecrypt_BackupFolder()
        {
            Phone.Run(p =>
            {
                Assert.True(Phone.Done(p.Connection.ChangeBackupPassword(ExpectTaskState.Completed, null, "secret", null, null)));
                string dir = Backup(p), plain = Path.Combine(p.Dir, "plain"), again = Path.Combine(p.Dir, "again");
                Assert.Equal("ZENC", Encoding.ASCII.GetString(File.ReadAllBytes(Item(dir, Sms)), 0, 4));
                Assert.False(Phone.Done(new iTunesDecryptTask("wrong", dir, Path.Combine(p.Dir, "bad"), null, null).Start(ExpectTaskState.Completed)));
                Assert.True(Phone.Done(new iTunesDecryptTask("secret", dir, plain, null, null).Start(ExpectTaskState.Completed)));
                Assert.Equal(File.ReadAllBytes(Path.Combine(p.Data, "Domains/HomeDomain/Library/SMS/sms.db")), File.ReadAllBytes(Item(plain, Sms)));
                Assert.False(NSPropertyList.FromFile(Path.Combine(plain, "Manifest.plist")).ContentDict.TryGetValue("IsEncrypted", true));
                Assert.True(Phone.Done(new iTunesEncryptTask("other", plain, again, null, null).Start(ExpectTaskState.Completed)));
                Assert.True(NSPropertyList.FromFile(Path.Combine(again, "Manifest.plist")).ContentDict.TryGetValue("IsEncrypted", false));
                Assert.Equal("ZENC", Encoding.ASCII.GetString(File.ReadAllBytes(Item(again, Sms)), 0, 4));
            });
        }

        [Fact]
        public void ToolBackupRestore()
        {
            Phone.Run(p =>
            {
                string dir = Path.Combine(p.Dir, "tool", p.UDID), sms = Path.Combine(p.Data, "Domains/HomeDomain/Library/SMS/sms.db");
                byte[] original = File.ReadAllBytes(sms);
                List<string> offered = new List<string>();
                filter accept = (fileId, devicePath) => { offered.Add(fileId); return fileId != Contacts; };
                Assert.True(Phone.Done(new BackupToolTask(p.Device, new MutableDirectoryInfo(dir), accept, null, null).Start(ExpectTaskState.Completed)));
                Assert.Contains(Contacts, offered);
                Assert.True(File.Exists(Item(dir, Sms)));
                Assert.False(File.Exists(Item(dir, Contacts)));
                File.WriteAllText(sms, "changed");
                Assert.True(Phone.Done(new RestoreToolTask(p.Device, new MutableDirectoryInfo(dir), null, true, null, null).Start(ExpectTaskState.Completed)));
                Assert.Equal(original, File.ReadAllBytes(sms));
            });
        }

        [Fact]
        public void IPod_PrepareAndWaitReady()
        {
            Phone.Run(p =>
            {
                Assert.True(DeviceListener.Start(p.Host));
                Assert.True(p.Host.WaitTaskDone(DeviceListener.AddWait(p.UDID, null, null), 15000));
                using (iPodConnection ipod = new iPodConnection(new USBDeviceBaseInfo(p.UDID, p.UDID, new ZALRELIN.Device.Interop.DeviceNodeInfo(p.UDID, 0x12A8, p.UDID))))
                {
                    Assert.True((ipod.ConnectPrepareCheck() & DeviceConnectPrepareStatus.ReadyForConnected) != 0);
                    Assert.True(ipod.WaitReady(p.Host, WaitReadyState.Exists, IntPtr.Zero, new ConnectionOptions()));
                }
            }, connect: false);
        }

        [Fact]
        public void DisconnectEject_ThenReconnect()
        {
            Phone.Run(p =>
            {
                Assert.True(p.Connection.DisConnect(p.Host, null));
                Assert.Equal(DeviceConnectionStatus.NotConnected, p.Connection.Status);
                Assert.True(p.Connection.Eject(p.Host, EjectDeviceOptions.Normal));
                Assert.True(p.Connection.WaitReady(p.Host, WaitReadyState.AllReady, IntPtr.Zero, new ConnectionOptions()));
                Assert.Equal(DeviceConnectionStatus.Ready, p.Connection.Status);
            });
        }
    }
}
