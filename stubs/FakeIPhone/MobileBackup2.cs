// Stands in for usbmuxd and an iPhone: com.apple.mobilebackup2. DeviceLink version exchange and
// binary-plist DL messages. Backup uploads every file under Domains/ (device path, then
// "<udid>/<xx>/<fileid>" from iOS 10 on or "<udid>/<fileid>" before, then data packets
// [len+1][0x0C][data] ... [1][0x00], a zero length ends the batch) with Manifest.db (iOS 10+) or
// Manifest.mbdb, Manifest.plist and Status.plist. Restore downloads what a backup's manifest lists
// and writes it back into Domains/. ChangePassword keeps the backup password; with one set,
// file contents are encrypted: "ZENC" | salt(16) | iv(16) | AES-256-CBC/PKCS#7("ZPLN" + content),
// key = PBKDF2-HMAC-SHA1(password, salt, 10000, 32); the plists and manifests stay plain.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;

namespace FakeIPhone
{
    public sealed partial class FakeDevice
    {
        private sealed class Entry
        {
            public string Domain;
            public string Path;
            public int Type; // 1 file, 2 directory, 4 link (Manifest.db flags)
            public string Id { get { return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(this.Domain + "-" + this.Path))); } }
        }

        private static void SendDL(Stream stream, params object[] items)
        {
            Wire.WritePlist(stream, Wire.Array(items), true);
        }

        private static void DeviceLinkHello(Stream stream)
        {
            SendDL(stream, "DLMessageVersionExchange", 300, 0);
            NSArray answer = (NSArray)Wire.ReadPlist(stream);
            if (answer.Count < 2 || answer[1].ToString() != "DLVersionsOk")
            {
                throw new IOException("DeviceLink version exchange refused");
            }
            SendDL(stream, "DLMessageDeviceReady");
        }

        private static NSArray AwaitStatus(Stream stream)
        {
            NSArray status = (NSArray)Wire.ReadPlist(stream);
            if (status[0].ToString() != "DLMessageStatusResponse")
            {
                throw new EndOfStreamException(status[0].ToString());
            }
            return status;
        }

        private void MobileBackup2(Stream stream)
        {
            DeviceLinkHello(stream);
            while (true)
            {
                NSArray message = (NSArray)Wire.ReadPlist(stream);
                if (message[0].ToString() == "DLMessageDisconnect")
                {
                    Log("mobilebackup2", "DLMessageDisconnect");
                    return;
                }
                NSDictionary body = message.Count > 1 ? message[1] as NSDictionary : null;
                string name = Wire.Str(body, "MessageName");
                string temp = Path.Combine(Path.GetTempPath(), "fakeiphone-" + Guid.NewGuid().ToString("N"));
                Tuple<int, string> result;
                try
                {
                    switch (name)
                    {
                        case "Hello":
                            SendDL(stream, "DLMessageProcessMessage", Wire.Dict("MessageName", "Response", "ErrorCode", 0, "ProtocolVersion", 2.1));
                            Log("mobilebackup2", "Hello");
                            continue;
                        case "Backup":
                            result = this.Backup(stream, body, Directory.CreateDirectory(temp).FullName);
                            break;
                        case "Restore":
                            result = this.Restore(stream, body, Directory.CreateDirectory(temp).FullName);
                            break;
                        case "ChangePassword":
                            result = this.ChangePassword(body);
                            break;
                        default:
                            result = Tuple.Create(1, "Unsupported message " + name);
                            break;
                    }
                }
                finally
                {
                    if (Directory.Exists(temp))
                    {
                        Directory.Delete(temp, true);
                    }
                }
                SendDL(stream, "DLMessageProcessMessage", Wire.Dict("MessageName", "Response", "ErrorCode", result.Item1, "ErrorDescription", result.Item2));
                Log("mobilebackup2", name + " -> " + result.Item1 + " " + result.Item2);
                if (name == "Restore" && result.Item1 == 0 && Wire.Bool(body.ObjectForKey("Options") as NSDictionary, "RestoreShouldReboot"))
                {
                    this.PowerCycle(true);
                }
            }
        }

        private Tuple<int, string> Backup(Stream stream, NSDictionary body, string temp)
        {
            string target = Wire.Str(body, "TargetIdentifier") ?? this.UDID;
            bool hashed = this.MajorVersion >= 10;
            string password = this.BackupPassword;
            List<Entry> entries = this.ListDomains();
            List<Entry> files = entries.Where(e => e.Type == 1).ToList();
            long total = files.Sum(e => new FileInfo(this.EntryPath(e)).Length);

            SendDL(stream, "DLMessageGetFreeDiskSpace");
            NSArray status = AwaitStatus(stream);
            NSNumber free = status.Count > 3 ? status[3] as NSNumber : null;
            if (free != null && free.ToLong() < total)
            {
                return Tuple.Create(105, "Insufficient free disk space on drive to back up");
            }
            foreach (string dir in new[] { target }.Concat(hashed ? files.Select(e => target + "/" + e.Id.Substring(0, 2)).Distinct() : new string[0]))
            {
                SendDL(stream, "DLMessageCreateDirectory", dir);
                AwaitStatus(stream);
            }

            string manifestName = hashed ? "Manifest.db" : "Manifest.mbdb";
            if (hashed)
            {
                this.WriteManifestDb(Path.Combine(temp, manifestName), entries);
            }
            else
            {
                this.WriteManifestMbdb(Path.Combine(temp, manifestName), entries);
            }
            NSDictionary apps = new NSDictionary();
            foreach (KeyValuePair<string, NSObject> app in this.LoadPlist("Apps.plist"))
            {
                NSDictionary info = (NSDictionary)app.Value;
                apps.Add(app.Key, Wire.Dict("CFBundleIdentifier", app.Key, "CFBundleVersion", Wire.Str(info, "CFBundleVersion"),
                    "ContainerContentClass", "Data/Application", "Path", Wire.Str(info, "Path")));
            }
            NSDictionary lockdown = Wire.Dict("ProductVersion", this.ProductVersion, "ProductType", Wire.Str(this.identity, "ProductType"),
                "BuildVersion", Wire.Str(this.identity, "BuildVersion"), "UniqueDeviceID", this.UDID,
                "SerialNumber", Wire.Str(this.identity, "SerialNumber"), "DeviceName", Wire.Str(this.identity, "DeviceName"));
            Wire.SaveXml(Wire.Dict("Version", hashed ? "10.0" : "9.1", "Date", DateTime.UtcNow, "SystemDomainsVersion", "24.0",
                "WasPasscodeSet", false, "Lockdown", lockdown, "Applications", apps, "IsEncrypted", password != null), Path.Combine(temp, "Manifest.plist"));
            Wire.SaveXml(Wire.Dict("BackupState", "new", "Date", DateTime.UtcNow,
                "IsFullBackup", Wire.Bool(body.ObjectForKey("Options") as NSDictionary, "ForceFullBackup"), "SnapshotState", "finished",
                "UUID", Guid.NewGuid().ToString().ToUpperInvariant(), "Version", hashed ? "3.0" : "2.4"), Path.Combine(temp, "Status.plist"));

            SendDL(stream, "DLMessageUploadFiles", new NSDictionary(), 50.0, total);
            foreach (Entry e in files)
            {
                byte[] content = File.ReadAllBytes(this.EntryPath(e));
                string backupName = target + "/" + (hashed ? e.Id.Substring(0, 2) + "/" : string.Empty) + e.Id;
                UploadFile(stream, this.DevicePath(e.Domain, e.Path), backupName, password != null ? Encrypt(content, password) : content);
            }
            foreach (string name in new[] { manifestName, "Manifest.plist", "Status.plist" })
            {
                UploadFile(stream, target + "/" + name, target + "/" + name, File.ReadAllBytes(Path.Combine(temp, name)));
            }
            stream.Write(Wire.Int32BE(0));
            AwaitStatus(stream);
            return Tuple.Create(0, files.Count + " files" + (password != null ? ", encrypted" : string.Empty));
        }

        private static void UploadFile(Stream stream, string devicePath, string backupName, byte[] content)
        {
            foreach (string text in new[] { devicePath, backupName })
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                stream.Write(Wire.Int32BE(bytes.Length));
                stream.Write(bytes);
            }
            for (int offset = 0; offset < content.Length; offset += 65536)
            {
                int n = Math.Min(65536, content.Length - offset);
                stream.Write(Wire.Int32BE(n + 1));
                stream.WriteByte(0x0C);
                stream.Write(content, offset, n);
            }
            stream.Write(new byte[] { 0, 0, 0, 1, 0 });
        }

        private Tuple<int, string> Restore(Stream stream, NSDictionary body, string temp)
        {
            NSDictionary options = body.ObjectForKey("Options") as NSDictionary;
            string password = Wire.Str(options, "Password") ?? Wire.Str(body, "Password");
            string source = Wire.Str(body, "SourceIdentifier") ?? Wire.Str(body, "TargetIdentifier") ?? this.UDID;
            Download(stream, new[] { "Manifest.plist", "Manifest.db", "Manifest.mbdb" }.Select(n => source + "/" + n).ToList(), temp);
            string manifestPlist = Path.Combine(temp, "Manifest.plist");
            if (!File.Exists(manifestPlist) || (!File.Exists(Path.Combine(temp, "Manifest.db")) && !File.Exists(Path.Combine(temp, "Manifest.mbdb"))))
            {
                return Tuple.Create(4, "No such file: the backup has no Manifest.plist or manifest database");
            }
            bool encrypted = Wire.Bool((NSDictionary)PropertyListParser.Parse(new FileInfo(manifestPlist)), "IsEncrypted");
            if (encrypted && string.IsNullOrEmpty(password))
            {
                return Tuple.Create(207, "Invalid password when restoring encrypted backup");
            }
            bool hashed = File.Exists(Path.Combine(temp, "Manifest.db"));
            List<Entry> records = hashed ? ReadManifestDb(Path.Combine(temp, "Manifest.db")) : ReadManifestMbdb(Path.Combine(temp, "Manifest.mbdb"));
            records = records.Where(e => this.EntryPath(e) != null).ToList();
            string filesDir = Directory.CreateDirectory(Path.Combine(temp, "files")).FullName;
            List<Entry> files = records.Where(e => e.Type == 1).ToList();
            Dictionary<string, string> downloaded = new Dictionary<string, string>();
            for (int i = 0; i < files.Count; i += 100)
            {
                List<string> names = files.Skip(i).Take(100).Select(e => source + "/" + (hashed ? e.Id.Substring(0, 2) + "/" : string.Empty) + e.Id).ToList();
                foreach (KeyValuePair<string, string> item in Download(stream, names, filesDir))
                {
                    downloaded[Path.GetFileName(item.Key)] = item.Value;
                }
            }
            if (encrypted)
            {
                foreach (string file in downloaded.Values)
                {
                    byte[] plain = Decrypt(File.ReadAllBytes(file), password);
                    if (plain == null)
                    {
                        return Tuple.Create(207, "Invalid password when restoring encrypted backup");
                    }
                    File.WriteAllBytes(file, plain);
                }
            }

            lock (this.sync)
            {
                if (Wire.Bool(options, "RemoveItemsNotRestored"))
                {
                    HashSet<string> keep = new HashSet<string>(records.Select(e => e.Id));
                    foreach (Entry e in this.ListDomains().OrderByDescending(e => e.Path.Length))
                    {
                        string path = this.EntryPath(e);
                        if (keep.Contains(e.Id))
                        {
                            continue;
                        }
                        if (e.Type == 2 && Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0)
                        {
                            Directory.Delete(path);
                        }
                        else if (e.Type != 2)
                        {
                            File.Delete(path);
                        }
                    }
                }
                foreach (Entry e in records)
                {
                    string local;
                    if (e.Type == 2)
                    {
                        Directory.CreateDirectory(this.EntryPath(e));
                    }
                    else if (downloaded.TryGetValue(e.Id, out local))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(this.EntryPath(e)));
                        File.Copy(local, this.EntryPath(e), true);
                    }
                }
            }
            return Tuple.Create(0, downloaded.Count + " of " + files.Count + " files restored");
        }

        // Asks the host for files (DLMessageDownloadFiles) and stores those it sends under their file names.
        private static Dictionary<string, string> Download(Stream stream, List<string> names, string dir)
        {
            SendDL(stream, "DLMessageDownloadFiles", Wire.Array(names.ToArray()), new NSDictionary(), 50.0);
            Dictionary<string, string> got = new Dictionary<string, string>();
            int length;
            while ((length = Wire.ReadInt32BE(stream)) != 0)
            {
                string name = Encoding.UTF8.GetString(Wire.ReadExact(stream, length));
                string local = Path.Combine(dir, Path.GetFileName(name));
                bool ok;
                using (Stream file = names.Contains(name) ? File.Create(local) : Stream.Null)
                {
                    byte[] packet;
                    while ((packet = Wire.ReadExact(stream, Wire.ReadInt32BE(stream))).Length > 0 && packet[0] == 0x0C)
                    {
                        file.Write(packet, 1, packet.Length - 1);
                    }
                    ok = packet.Length > 0 && packet[0] == 0;
                }
                if (ok && names.Contains(name))
                {
                    got[name] = local;
                }
                else if (names.Contains(name))
                {
                    File.Delete(local);
                }
            }
            AwaitStatus(stream);
            return got;
        }

        private Tuple<int, string> ChangePassword(NSDictionary body)
        {
            string oldPassword = Wire.Str(body, "OldPassword");
            string newPassword = Wire.Str(body, "NewPassword");
            string current = this.BackupPassword;
            // From iOS 13 the user confirms on the device's lock screen, so turning encryption off needs no old password.
            bool confirmedOnDevice = oldPassword == null && newPassword == null && this.MajorVersion >= 13;
            if (current != null && oldPassword != current && !confirmedOnDevice)
            {
                return Tuple.Create(207, "Invalid password");
            }
            this.BackupPassword = newPassword;
            return Tuple.Create(0, string.IsNullOrEmpty(newPassword) ? "password cleared" : current == null ? "password set" : "password changed");
        }

        private List<Entry> ListDomains()
        {
            List<Entry> entries = new List<Entry>();
            if (!Directory.Exists(this.DomainsFolder))
            {
                return entries;
            }
            foreach (string domainDir in Directory.GetDirectories(this.DomainsFolder).OrderBy(d => d, StringComparer.Ordinal))
            {
                string domain = Path.GetFileName(domainDir);
                entries.Add(new Entry { Domain = domain, Path = string.Empty, Type = 2 });
                foreach (string item in Directory.EnumerateFileSystemEntries(domainDir, "*", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.Ordinal))
                {
                    entries.Add(new Entry { Domain = domain, Path = Path.GetRelativePath(domainDir, item).Replace('\\', '/'), Type = Directory.Exists(item) ? 2 : 1 });
                }
            }
            return entries;
        }

        // The record's place under Domains/, or null when its domain or path would leave it.
        private string EntryPath(Entry e)
        {
            string path = Path.GetFullPath(Path.Combine(this.DomainsFolder, e.Domain, e.Path));
            string root = Path.GetFullPath(this.DomainsFolder) + Path.DirectorySeparatorChar;
            return !string.IsNullOrEmpty(e.Domain) && e.Domain.IndexOfAny(new[] { '/', '\\' }) < 0 && e.Domain != ".." && path.StartsWith(root) ? path : null;
        }

        private void WriteManifestDb(string path, List<Entry> entries)
        {
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + path))
            {
                db.Open();
                foreach (string sql in new[]
                {
                    "CREATE TABLE Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB)",
                    "CREATE INDEX FilesDomainIdx ON Files(domain)", "CREATE INDEX FilesRelativePathIdx ON Files(relativePath)",
                    "CREATE INDEX FilesFlagsIdx ON Files(flags)", "CREATE TABLE Properties (key TEXT PRIMARY KEY, value BLOB)"
                })
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, db))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                using (SQLiteTransaction transaction = db.BeginTransaction())
                {
                    ulong inode = 1000;
                    foreach (Entry e in entries)
                    {
                        using (SQLiteCommand command = new SQLiteCommand("INSERT INTO Files VALUES (@id, @domain, @path, @flags, @file)", db, transaction))
                        {
                            FileSystemInfo info = e.Type == 2 ? new DirectoryInfo(this.EntryPath(e)) : new FileInfo(this.EntryPath(e));
                            command.Parameters.AddWithValue("@id", e.Id);
                            command.Parameters.AddWithValue("@domain", e.Domain);
                            command.Parameters.AddWithValue("@path", e.Path);
                            command.Parameters.AddWithValue("@flags", e.Type);
                            command.Parameters.AddWithValue("@file", MBFile(e, info, inode++));
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        // The NSKeyedArchiver blob of an MBFile ($objects: $null, the file's keys, its path, the class).
        private static byte[] MBFile(Entry e, FileSystemInfo info, ulong inode)
        {
            long modified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
            NSDictionary file = Wire.Dict("$class", new UID((byte)3), "Birth", new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeSeconds(),
                "Flags", 0, "GroupID", 501, "InodeNumber", (long)inode, "LastModified", modified, "LastStatusChange", modified,
                "Mode", e.Type == 2 ? 0x41ED : 0x81A4, "ProtectionClass", e.Type == 2 ? 0 : 3, "RelativePath", new UID((byte)2),
                "Size", info is FileInfo ? ((FileInfo)info).Length : 0, "UserID", 501);
            NSDictionary mbClass = Wire.Dict("$classes", Wire.Array("MBFile", "NSObject"), "$classname", "MBFile");
            return BinaryPropertyListWriter.WriteToArray(Wire.Dict("$archiver", "NSKeyedArchiver", "$objects", Wire.Array("$null", file, e.Path, mbClass),
                "$top", Wire.Dict("root", new UID((byte)1)), "$version", 100000));
        }

        private static List<Entry> ReadManifestDb(string path)
        {
            List<Entry> entries = new List<Entry>();
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + path))
            {
                db.Open();
                using (SQLiteCommand command = new SQLiteCommand("SELECT domain, relativePath, flags FROM Files", db))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        entries.Add(new Entry { Domain = reader.GetString(0), Path = reader.GetString(1), Type = (int)reader.GetInt64(2) });
                    }
                }
            }
            return entries;
        }

        // Manifest.mbdb: "mbdb\5\0", then per record domain, path, link target, digest, key (2-byte
        // big-endian length or 0xFFFF), mode(2) inode(8) uid(4) gid(4) mtime(4) atime(4) ctime(4)
        // size(8) protection(1) property count(1), then the properties as name/value pairs.
        private void WriteManifestMbdb(string path, List<Entry> entries)
        {
            using (FileStream s = File.Create(path))
            {
                s.Write(new byte[] { 0x6D, 0x62, 0x64, 0x62, 0x05, 0x00 });
                ulong inode = 1000;
                foreach (Entry e in entries)
                {
                    FileSystemInfo info = e.Type == 2 ? new DirectoryInfo(this.EntryPath(e)) : new FileInfo(this.EntryPath(e));
                    foreach (string text in new[] { e.Domain, e.Path, null, null, null })
                    {
                        byte[] bytes = text == null ? null : Encoding.UTF8.GetBytes(text);
                        BE(s, bytes == null ? 0xFFFFUL : (ulong)bytes.Length, 2);
                        s.Write(bytes ?? new byte[0]);
                    }
                    ulong modified = (ulong)new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds();
                    BE(s, e.Type == 2 ? 0x41EDUL : 0x81A4UL, 2);
                    BE(s, inode++, 8);
                    BE(s, 501, 4);
                    BE(s, 501, 4);
                    BE(s, modified, 4);
                    BE(s, modified, 4);
                    BE(s, (ulong)new DateTimeOffset(info.CreationTimeUtc).ToUnixTimeSeconds(), 4);
                    BE(s, info is FileInfo ? (ulong)((FileInfo)info).Length : 0, 8);
                    s.WriteByte(e.Type == 2 ? (byte)0 : (byte)3);
                    s.WriteByte(0);
                }
            }
        }

        private static void BE(Stream s, ulong value, int bytes)
        {
            for (int i = bytes - 1; i >= 0; i--)
            {
                s.WriteByte((byte)(value >> (8 * i)));
            }
        }

        private static List<Entry> ReadManifestMbdb(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            int pos = 6;
            Func<string> text = () =>
            {
                int n = (d[pos] << 8) | d[pos + 1];
                pos += 2;
                if (n == 0xFFFF)
                {
                    return null;
                }
                pos += n;
                return Encoding.UTF8.GetString(d, pos - n, n);
            };
            List<Entry> entries = new List<Entry>();
            if (d.Length < 6 || Encoding.ASCII.GetString(d, 0, 4) != "mbdb")
            {
                return entries;
            }
            while (pos < d.Length)
            {
                string domain = text();
                string relativePath = text();
                text();
                text();
                text();
                int mode = (d[pos] << 8) | d[pos + 1];
                int properties = d[pos + 39];
                pos += 40;
                for (int i = 0; i < properties * 2; i++)
                {
                    text();
                }
                int type = (mode & 0xF000) == 0x4000 ? 2 : (mode & 0xF000) == 0xA000 ? 4 : 1;
                entries.Add(new Entry { Domain = domain, Path = relativePath ?? string.Empty, Type = type });
            }
            return entries;
        }

        private static byte[] Encrypt(byte[] content, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA1, 32);
                byte[] body = aes.EncryptCbc(Encoding.ASCII.GetBytes("ZPLN").Concat(content).ToArray(), iv, PaddingMode.PKCS7);
                return Encoding.ASCII.GetBytes("ZENC").Concat(salt).Concat(iv).Concat(body).ToArray();
            }
        }

        // Plain content, the input itself when it is not encrypted, or null for a wrong password.
        private static byte[] Decrypt(byte[] data, string password)
        {
            if (data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "ZENC")
            {
                return data;
            }
            if (string.IsNullOrEmpty(password) || data.Length < 52)
            {
                return null;
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), data.AsSpan(4, 16), 10000, HashAlgorithmName.SHA1, 32);
                try
                {
                    byte[] plain = aes.DecryptCbc(data.AsSpan(36), data.AsSpan(20, 16), PaddingMode.PKCS7);
                    return plain.Length >= 4 && Encoding.ASCII.GetString(plain, 0, 4) == "ZPLN" ? plain.Skip(4).ToArray() : null;
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }
        }
    }
}
