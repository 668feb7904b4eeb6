// The host program's part, and no more: it starts DeviceListener, waits for the device usbmuxd reports,
// builds a USBDeviceBaseInfo for it, creates the library's IOSUSBConnection, calls WaitReady and runs the
// job the command names. It prints the job's result and exits non-zero when the job failed.
using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN;
using ZALRELIN.Device;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.Models;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Device.IOS.Protocols.Location;
using ZALRELIN.Device.IOS.Protocols.Screenshotr;
using ZALRELIN.Device.IOS.iTunesBackup;
using ZALRELIN.Serialization;

namespace DeviceExample
{
    internal static class Program
    {
        private const int DeviceWaitTime = 15000;

        private const string Usage = @"usage: DeviceExample <command> ...
  devices [seconds]
  info <udid>
  pair-record <udid> [delete]
  buid
  backup <udid> <dir>
  custom-backup <udid> <dir> <types>        types: CustomContentTypes names and app:<bundle id>, comma-separated
  restore <udid> <dir> [password]
  custom-restore <udid> <dir> <types> [password]
  reset <udid> settings|network|erase
  password <udid> <old|-> <new>
  clear-password <udid>
  check-password <udid> [password]
  backup-info <dir>
  app-installed <udid> <types>
  shutdown <udid> restart|shutdown|recovery
  developer <udid> on|off
  screenshot <udid> <file.png>
  files <udid> ls <dir>... | info <path>... | get (<device path> <local file>)... | put (<local file> <device path>)...
        | cp <from> <to> | mv <from> <to> | rename <path> <new name> | rm <path>... | mkdir <path>...
        | link <target> <link name> [hard] | hash <path>... | devinfo
  manifest <backup dir> list | search <domain> [path prefix] | delete <file id>... | rebuild
  encrypt <password> <src> <dst>
  decrypt <password> <src> <dst>
  tool-backup <udid> <dir>
  tool-restore <udid> <dir> [password]
  ipod
  disconnect <udid>
  eject <udid>";

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            AsyncTask host = AsyncTask.NewTask<string[]>("DeviceExample", Run, args, null, null);
            host.StepChanged += (sender, e) => Console.WriteLine("step: " + e.StepName + " " + e.Value + " " + e.Status);
            bool success;
            try
            {
                success = host.WaitDone();
            }
            finally
            {
                DeviceListener.Stop();
            }

            if (!success && !string.IsNullOrEmpty(host.ErrorText))
            {
                Console.WriteLine("error: " + host.ErrorText);
            }
            return success ? 0 : 1;
        }

        private static bool Run(AsyncTask host, string[] args)
        {
            switch (args[0])
            {
                case "devices":
                    return Devices(host, args.Length > 1 ? int.Parse(args[1]) : 2);
                case "buid":
                    return Buid();
                case "backup-info":
                    return BackupInfo(Arg(args, 1));
                case "manifest":
                    return Manifest(args);
                case "encrypt":
                    return Report(new iTunesEncryptTask(Arg(args, 1), Arg(args, 2), Arg(args, 3), null, null).Start(ExpectTaskState.Completed));
                case "decrypt":
                    return Report(new iTunesDecryptTask(Arg(args, 1), Arg(args, 2), Arg(args, 3), null, null).Start(ExpectTaskState.Completed));
                case "ipod":
                    return IPod(host);
            }

            string udid = Arg(args, 1);
            AMDeviceId id = WaitDevice(host, udid);
            if (id == null)
            {
                Console.WriteLine("device " + udid + " not reported by usbmuxd");
                return false;
            }

            using (IOSUSBConnection connection = new IOSUSBConnection(BaseInfoOf(id)))
            {
                bool ready = connection.WaitReady(host, WaitReadyState.AllReady, IntPtr.Zero, new ConnectionOptions());
                Console.WriteLine("WaitReady: " + ready + ", status " + connection.Status);
                if (!ready)
                {
                    return false;
                }
                return RunJob(host, connection, args);
            }
        }

        private static bool RunJob(AsyncTask host, IOSUSBConnection connection, string[] args)
        {
            AMDevice device = connection.BaseDevice;
            string udid = device.UDID;
            switch (args[0])
            {
                case "info":
                    {
                        USBDeviceBaseInfo info = connection.DeviceInfo;
                        IRecoveryModeInfo ids = ((IIOSDeviceConnection)connection).RecoveryModeInfo;
                        Console.WriteLine("prepare check: " + connection.ConnectPrepareCheck());
                        Console.WriteLine("name: {0}, model: {1}, iOS {2}, build {3}", info.FriendlyName, info.Model, info.OSVersion, device.Info.BuildVersion);
                        Console.WriteLine("product type: {0}, hardware model: {1}, serial number: {2}", ids.ProductType, ids.HardwareModel, ids.SerialNumber);
                        Console.WriteLine("UDID: {0}, ECID: {1}, board id: {2}, chip id: {3}", ids.UniqueDeviceID, ids.UniqueChipID, ids.BoardId, ids.ChipId);
                        return true;
                    }
                case "pair-record":
                    {
                        if (Opt(args, 2) == "delete")
                        {
                            bool deleted = UserPref.DeletePairRecord(udid);
                            Console.WriteLine("pair record deleted: " + deleted + ", still there: " + (UserPref.ReadPairRecord(udid) != null));
                            return deleted;
                        }
                        PairRecordData record = UserPref.ReadPairRecord(udid);
                        if (record == null)
                        {
                            Console.WriteLine("no pair record");
                            return false;
                        }
                        NSDictionary dict = record.ToPList(false);
                        Console.WriteLine("HostID: {0}, SystemBUID: {1}, keys: {2}", dict.TryGetString("HostID"), dict.TryGetString("SystemBUID"), string.Join(" ", dict.Keys));
                        bool saved = UserPref.SavePairRecord(udid, record);
                        Console.WriteLine("saved again: " + saved);
                        return saved;
                    }
                case "backup":
                    return Report(connection.Backup(ExpectTaskState.Completed, Arg(args, 2), null, null)) & PrintFolder(Arg(args, 2));
                case "custom-backup":
                    {
                        ICustomBackupTask task = connection.CustomBackup(ExpectTaskState.Created, new MutableDirectoryInfo(Arg(args, 2)), null, null, true);
                        List<string> appIds;
                        task.AddContentFilter(ParseTypes(Arg(args, 3), out appIds));
                        appIds.ForEach(task.AddFilterAppId);
                        return Report(task) & PrintFolder(Arg(args, 2));
                    }
                case "restore":
                    return Report(connection.Restore(ExpectTaskState.Completed, Arg(args, 2), Opt(args, 3), null, null));
                case "custom-restore":
                    {
                        List<string> appIds;
                        CustomContentTypes kind = ParseTypes(Arg(args, 3), out appIds);
                        return Report(connection.CustomRestore(Arg(args, 2), Opt(args, 4), kind, null, null));
                    }
                case "reset":
                    {
                        string kind = Arg(args, 2);
                        AppleResetOptions options = kind == "erase" ? AppleResetOptions.EraseAllContentAndSettings
                            : kind == "network" ? AppleResetOptions.NetworkSettings
                            : kind == "settings" ? AppleResetOptions.Settings
                            : throw new ArgumentException("reset kind: settings, network or erase");
                        return Report(connection.Reset(ExpectTaskState.Completed, null, options, null, null));
                    }
                case "password":
                    {
                        string oldPassword = Arg(args, 2) == "-" ? null : Arg(args, 2);
                        return Report(connection.ChangeBackupPassword(ExpectTaskState.Completed, oldPassword, Arg(args, 3), null, null));
                    }
                case "clear-password":
                    return Report(connection.ClearBackupPassword(ExpectTaskState.Completed, null, null));
                case "check-password":
                    {
                        if (Opt(args, 2) != null)
                        {
                            return Report(new BackupCheckPasswordTask(device, args[2], args[2], null, null).Start(ExpectTaskState.Completed));
                        }
                        AsyncTask task = (AsyncTask)connection.CheckBackupPassword(ExpectTaskState.Completed, null, null);
                        bool on = Report(task);
                        Console.WriteLine("backup encryption: " + (on ? "on" : task.ErrorCode == 0 ? "off" : "unknown"));
                        return on || task.ErrorCode == 0;
                    }
                case "app-installed":
                    foreach (string name in Arg(args, 2).Split(','))
                    {
                        string version;
                        bool installed = connection.IsAppInstalled((CustomContentTypes)Enum.Parse(typeof(CustomContentTypes), name, true), out version);
                        Console.WriteLine("{0}: {1}", name, installed ? "installed, version " + version : "not installed");
                    }
                    return true;
                case "shutdown":
                    {
                        string kind = Arg(args, 2);
                        DeviceShutdownKind shutdownKind = kind == "restart" ? DeviceShutdownKind.Restart
                            : kind == "shutdown" ? DeviceShutdownKind.Shutdown
                            : kind == "recovery" ? DeviceShutdownKind.Recovery
                            : throw new ArgumentException("shutdown kind: restart, shutdown or recovery");
                        bool done = connection.Shutdown(host, shutdownKind);
                        Console.WriteLine("Shutdown(" + shutdownKind + "): " + done + ", status " + connection.Status);
                        host.Sleep(3000);
                        bool attached = DeviceListener.Devices.FindDevice(udid) != null;
                        if (!attached && shutdownKind == DeviceShutdownKind.Restart)
                        {
                            attached = WaitDevice(host, udid) != null;
                        }
                        Console.WriteLine("device attached afterwards: " + attached);
                        return done && (shutdownKind != DeviceShutdownKind.Restart || attached);
                    }
                case "developer":
                    {
                        bool on = Arg(args, 2) == "on";
                        bool done = Report(new DeveloperModeTask(device, on ? DeveloperDo.InDeveloper : DeveloperDo.OutDeveloper, null, null).Start(ExpectTaskState.Completed));
                        if (on)
                        {
                            Console.WriteLine("developer image mounted: " + new CheckDeveloperTask(device, null, null).IsDeveloper);
                        }
                        return done;
                    }
                case "screenshot":
                    {
                        ScreenshotrTask task = new ScreenshotrTask(device, null, null);
                        byte[] image = Report(task.Start(ExpectTaskState.Completed)) ? task.ScreenImage : null;
                        if (image == null)
                        {
                            return false;
                        }
                        File.WriteAllBytes(Arg(args, 2), image);
                        Console.WriteLine("{0}: {1} bytes", Arg(args, 2), image.Length);
                        return true;
                    }
                case "files":
                    return Files(device.FileService, args);
                case "tool-backup":
                    {
                        int offered = 0;
                        filter accept = (fileId, devicePath) => { offered++; return true; };
                        string dir = Path.Combine(Arg(args, 2), udid);
                        bool done = Report(new BackupToolTask(device, new MutableDirectoryInfo(dir), accept, null, null).Start(ExpectTaskState.Completed));
                        Console.WriteLine("files offered to the filter: " + offered);
                        return done & PrintFolder(dir);
                    }
                case "tool-restore":
                    return Report(new RestoreToolTask(device, new MutableDirectoryInfo(Arg(args, 2)), Opt(args, 3), true, null, null).Start(ExpectTaskState.Completed));
                case "disconnect":
                    {
                        bool done = connection.DisConnect(host, null);
                        Console.WriteLine("DisConnect: " + done + ", status " + connection.Status);
                        return done;
                    }
                case "eject":
                    {
                        bool done = connection.Eject(host, EjectDeviceOptions.Normal);
                        Console.WriteLine("Eject: " + done + ", status " + connection.Status);
                        return done;
                    }
                default:
                    throw new ArgumentException("unknown command " + args[0] + Environment.NewLine + Usage);
            }
        }

        private static bool Files(AFCFileService fs, string[] args)
        {
            string op = Arg(args, 2);
            bool result = true;
            switch (op)
            {
                case "ls":
                    for (int i = 3; i < args.Length; i++)
                    {
                        foreach (string item in fs.GetItems(args[i]))
                        {
                            Console.WriteLine("{0,-10} {1}", fs.GetItemType(item), item);
                        }
                    }
                    return args.Length > 3;
                case "info":
                    for (int i = 3; i < args.Length; i++)
                    {
                        AFCFileSystemInfo info = fs.GetItemInfo(args[i], AFCFileType.Unknown);
                        AFCFileInfo file = info as AFCFileInfo;
                        Console.WriteLine("{0}: exists {1}, {2}, {3} bytes, modified {4:u}", args[i], info.Exists, info.FileType, file != null && info.Exists ? file.Length : 0, info.LastWriteTime);
                        result &= info.Exists;
                    }
                    return result && args.Length > 3;
                case "get":
                case "put":
                    for (int i = 3; i + 1 < args.Length; i += 2)
                    {
                        AsyncTask task = op == "get" ? fs.GetFile(args[i], Path.GetFullPath(args[i + 1]), null, null) : fs.PutFile(args[i + 1], Path.GetFullPath(args[i]), null, null);
                        bool done = task.WaitDone();
                        Console.WriteLine("{0} {1} -> {2}: {3} {4} {5}", op, args[i], args[i + 1], done, task.ErrorCode, task.ErrorText);
                        result &= done;
                    }
                    return result && args.Length > 4;
                case "cp":
                    return Print("copy", fs.Copy(Arg(args, 3), Arg(args, 4), true));
                case "mv":
                    return Print("move", fs.Move(Arg(args, 3), Arg(args, 4)));
                case "rename":
                    return Print("rename", fs.Rename(Arg(args, 3), Arg(args, 4)));
                case "rm":
                    for (int i = 3; i < args.Length; i++)
                    {
                        result &= Print("remove " + args[i], fs.GetItemType(args[i]) == FileSystemType.Directory ? fs.DeleteDirectory(args[i]) : fs.DeleteFile(args[i]));
                    }
                    return result && args.Length > 3;
                case "mkdir":
                    for (int i = 3; i < args.Length; i++)
                    {
                        result &= Print("mkdir " + args[i], fs.CreateDirectory(args[i]));
                    }
                    return result && args.Length > 3;
                case "link":
                    fs.MakeLink(Arg(args, 4), Arg(args, 3), FileSystemType.File, Opt(args, 5) == "hard" ? FileLinkType.Hard : FileLinkType.Symbol);
                    return Print("link " + Arg(args, 4) + " -> " + Arg(args, 3), fs.FileExists(Arg(args, 4)));
                case "hash":
                    for (int i = 3; i < args.Length; i++)
                    {
#pragma warning disable SYSLIB0058
                        string hash = fs.GetFileHash(args[i], System.Security.Authentication.HashAlgorithmType.Sha1);
#pragma warning restore SYSLIB0058
                        Console.WriteLine("{0}  {1}", hash, args[i]);
                        result &= !string.IsNullOrEmpty(hash);
                    }
                    return result && args.Length > 3;
                case "devinfo":
                    {
                        NSDictionary info;
                        AFCErrorCode code = fs.GetDeviceInfo(out info);
                        Console.WriteLine("{0}: {1}", code, info);
                        return code == AFCErrorCode.Success;
                    }
                default:
                    throw new ArgumentException("unknown files operation " + op);
            }
        }

        private static bool Manifest(string[] args)
        {
            string dir = Arg(args, 1);
            string fileName = Path.Combine(dir, File.Exists(Path.Combine(dir, "Manifest.db")) ? "Manifest.db" : "Manifest.mbdb");
            string op = Arg(args, 2);
            List<MBFileRecord> records;
            using (IBackupManifestDB db = BackupManifestDB.Create(fileName, false))
            {
                Console.WriteLine("{0}: exists {1}", fileName, db.Exists);
                switch (op)
                {
                    case "list":
                    case "search":
                        int count = 0;
                        IEnumerable<MBFileRecord> items = op == "list" ? db.GetItems() : db.SearchItems(new BackupSearchRole(Arg(args, 3), MbdbFileType.All, Opt(args, 4)));
                        foreach (MBFileRecord record in items)
                        {
                            Console.WriteLine("{0} {1,-7} {2,8} {3}-{4}", record.FileId, record.FileType, record.FileLength, record.Domain, record.Path);
                            count++;
                        }
                        Console.WriteLine("records: " + count);
                        return db.Exists;
                    case "delete":
                        int before = db.Files.Count;
                        bool deleted = args.Length > 3;
                        db.BeginUpdate();
                        for (int i = 3; i < args.Length; i++)
                        {
                            deleted &= Print("delete " + args[i], db.DeleteItem(args[i]));
                        }
                        db.EndUpdate();
                        Console.WriteLine("records: {0} -> {1}", before, db.Files.Count);
                        return deleted;
                    case "rebuild":
                        records = new List<MBFileRecord>(db.Files.Values);
                        break;
                    default:
                        throw new ArgumentException("unknown manifest operation " + op);
                }
            }

            bool rebuilt = Report(MbdbFileRebuildTask.GetRebuildTask(new MutableFileInfo(fileName), records, true).Start(ExpectTaskState.Completed));
            using (IBackupManifestDB db = BackupManifestDB.Create(fileName, false))
            {
                Console.WriteLine("records: {0} -> {1}", records.Count, db.Files.Count);
            }
            return rebuilt;
        }

        private static bool Devices(AsyncTask host, int seconds)
        {
            DeviceListener.Attached += e => Console.WriteLine("attached: {0} {1}", e.Id.Id, e.Id.UDID);
            DeviceListener.Detached += e => Console.WriteLine("detached: {0} {1}", e.Id.Id, e.Id.UDID);
            if (!Print("listen", DeviceListener.Start(host)))
            {
                return false;
            }
            host.Sleep(seconds * 1000);
            AMDeviceId[] devices;
            lock (DeviceListener.Devices.SyncRoot)
            {
                devices = DeviceListener.Devices.ToArray();
            }
            foreach (AMDeviceId id in devices)
            {
                Console.WriteLine("device {0}: UDID {1}, product id 0x{2:x4}", id.Id, id.UDID, id.ProductId);
            }
            Console.WriteLine("devices: " + devices.Length);
            return true;
        }

        private static bool IPod(AsyncTask host)
        {
            if (!DeviceListener.Start(host))
            {
                return false;
            }
            for (int waited = 0; DeviceListener.Devices.Count == 0 && waited < DeviceWaitTime; waited += 100)
            {
                host.Sleep(100);
            }
            if (DeviceListener.Devices.Count == 0)
            {
                Console.WriteLine("no device reported by usbmuxd");
                return false;
            }
            using (iPodConnection connection = new iPodConnection(BaseInfoOf(DeviceListener.Devices[0])))
            {
                Console.WriteLine("prepare check: " + connection.ConnectPrepareCheck());
                return Print("WaitReady", connection.WaitReady(host, WaitReadyState.Exists, IntPtr.Zero, new ConnectionOptions()));
            }
        }

        private static bool Buid()
        {
            string buid;
            if (UserPref.ReadSystemBuid(out buid))
            {
                Console.WriteLine("SystemBUID: " + buid);
                return true;
            }
            buid = UserPref.GenerateSystemBuid();
            Console.WriteLine("no SystemBUID; made " + buid);
            return Print("saved", UserPref.SaveSystemBuid(buid));
        }

        private static bool BackupInfo(string dir)
        {
            // CheckIsBackup and GetiTunesBackup need no device: the connection is made for the folder alone.
            using (IOSUSBConnection connection = new IOSUSBConnection(new USBDeviceBaseInfo(dir, string.Empty, null)))
            {
                bool isBackup = connection.CheckIsBackup(new MutableDirectoryInfo(dir));
                BackupDeviceInfo info = connection.GetiTunesBackup(dir);
                Console.WriteLine("is a backup: " + isBackup);
                Console.WriteLine("device: {0} ({1}, iOS {2}), serial number {3}, UDID {4}", info.DeviceName, info.ProductType, info.ProductVersion, info.SerialNumber, info.UUID);
                Console.WriteLine("date: {0}, encrypted: {1}, apps: {2}", info.Time, info.IsEncrypted, info.Apps == null ? string.Empty : string.Join(" ", Array.ConvertAll(info.Apps, a => a.AppId + " " + a.AppVersion)));
                return isBackup;
            }
        }

        private static AMDeviceId WaitDevice(AsyncTask host, string udid)
        {
            if (!DeviceListener.Start(host))
            {
                return null;
            }
            IAsyncTask wait = DeviceListener.AddWait(udid, null, null);
            bool arrived = host.WaitTaskDone(wait, DeviceWaitTime);
            ((IDisposable)wait).Dispose();
            return arrived ? DeviceListener.Devices.FindDevice(udid) : null;
        }

        // What Windows' device tree would tell the host: a started USB device with the product id usbmuxd reports.
        private static USBDeviceBaseInfo BaseInfoOf(AMDeviceId id)
        {
            return new USBDeviceBaseInfo(id.UDID, id.UDID, new DeviceNodeInfo(id.UDID, id.ProductId, id.UDID));
        }

        private static CustomContentTypes ParseTypes(string text, out List<string> appIds)
        {
            CustomContentTypes types = CustomContentTypes.None;
            appIds = new List<string>();
            foreach (string name in text.Split(','))
            {
                if (name.StartsWith("app:", StringComparison.Ordinal))
                {
                    appIds.Add(name.Substring(4));
                }
                else
                {
                    types |= (CustomContentTypes)Enum.Parse(typeof(CustomContentTypes), name, true);
                }
            }
            return types;
        }

        private static bool Report(IAsyncTask task)
        {
            AsyncTask asyncTask = (AsyncTask)task;
            bool success = asyncTask.WaitDone();
            Console.WriteLine("{0}: success {1}, ErrorCode {2}, ErrorText {3}", asyncTask.Name, success, asyncTask.ErrorCode, asyncTask.ErrorText);
            return success;
        }

        private static bool PrintFolder(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Console.WriteLine(dir + ": no folder");
                return false;
            }
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            List<string> top = new List<string>(Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName));
            top.Sort(StringComparer.Ordinal);
            Console.WriteLine("{0}: {1} files; {2}", dir, files.Length, string.Join(" ", top));
            return true;
        }

        private static bool Print(string what, bool result)
        {
            Console.WriteLine(what + ": " + result);
            return result;
        }

        private static string Arg(string[] args, int index)
        {
            if (index >= args.Length)
            {
                throw new ArgumentException("missing argument " + index + " of " + args[0] + Environment.NewLine + Usage);
            }
            return args[index];
        }

        private static string Opt(string[] args, int index)
        {
            return index < args.Length ? args[index] : null;
        }
    }
}
