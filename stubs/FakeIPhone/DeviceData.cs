// Stands in for usbmuxd and an iPhone: the phone's storage, kept in the data folder
// (layout: Device.plist, DeviceKey.pem, State.plist, PairRecords/, SystemBUID, Apps.plist,
// Domains/<Domain>/<path> for backups, Media/ for AFC). An empty folder gets a small default phone.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Claunia.PropertyList;

namespace FakeIPhone
{
    public sealed partial class FakeDevice
    {
        private NSDictionary identity;
        private RSA deviceKey;

        private string DomainsFolder { get { return Path.Combine(this.dataFolder, "Domains"); } }

        private string MediaFolder { get { return Path.Combine(this.dataFolder, "Media"); } }

        private string ProductVersion { get { return Wire.Str(this.identity, "ProductVersion"); } }

        private int MajorVersion { get { return int.Parse(this.ProductVersion.Split('.')[0]); } }

        private void LoadData()
        {
            bool empty = !Directory.Exists(this.dataFolder) || Directory.GetFileSystemEntries(this.dataFolder).Length == 0;
            string devicePlist = Path.Combine(this.dataFolder, "Device.plist");
            Directory.CreateDirectory(this.dataFolder);
            if (!File.Exists(devicePlist))
            {
                this.CreateIdentity(devicePlist);
            }
            if (empty)
            {
                this.CreateContent();
            }
            this.identity = (NSDictionary)PropertyListParser.Parse(new FileInfo(devicePlist));
            if (!string.IsNullOrEmpty(this.iosVersion) && this.iosVersion != this.ProductVersion)
            {
                this.identity["ProductVersion"] = new NSString(this.iosVersion);
                this.identity["BuildVersion"] = new NSString(BuildFor(this.iosVersion));
                Wire.SaveXml(this.identity, devicePlist);
            }
            this.UDID = Wire.Str(this.identity, "UniqueDeviceID");
            this.deviceKey = RSA.Create();
            this.deviceKey.ImportFromPem(File.ReadAllText(Path.Combine(this.dataFolder, "DeviceKey.pem")));
        }

        private void CreateIdentity(string devicePlist)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                File.WriteAllText(Path.Combine(this.dataFolder, "DeviceKey.pem"), rsa.ExportRSAPrivateKeyPem());
                long ecid = RandomNumberGenerator.GetInt32(1 << 20, int.MaxValue) * 4096L + RandomNumberGenerator.GetInt32(4096);
                const int chipId = 0x8030;
                string version = string.IsNullOrEmpty(this.iosVersion) ? "14.8" : this.iosVersion;
                NSDictionary id = Wire.Dict(
                    "DeviceName", "Fake iPhone", "DeviceClass", "iPhone", "ProductType", "iPhone12,1", "ProductName", "iPhone OS",
                    "ProductVersion", version, "BuildVersion", BuildFor(version), "HardwareModel", "N104AP", "ModelNumber", "MWLT2", "RegionInfo", "LL/A",
                    "SerialNumber", "F" + RandomNumberGenerator.GetHexString(11), "UniqueDeviceID", chipId.ToString("X8") + "-" + ecid.ToString("X16"),
                    "UniqueChipID", ecid, "ChipID", chipId, "BoardId", 4, "CPUArchitecture", "arm64e", "DeviceColor", "1",
                    "InternationalMobileEquipmentIdentity", "35" + RandomNumberGenerator.GetInt32(100000000, 999999999) + "0001",
                    "PhoneNumber", "+1 (555) 010-0199", "WiFiAddress", "f0:18:98:01:02:03", "BluetoothAddress", "f0:18:98:01:02:04",
                    "ActivationState", "Activated", "DevicePublicKey", Encoding.ASCII.GetBytes(rsa.ExportRSAPublicKeyPem()));
                Wire.SaveXml(id, devicePlist);
            }
        }

        // A build number of the usual shape for a version, e.g. 14.8 -> 18I100.
        private static string BuildFor(string version)
        {
            Version v = Version.Parse(version.Contains('.') ? version : version + ".0");
            return (v.Major + 4) + ((char)('A' + Math.Min(v.Minor, 25))).ToString() + (100 + Math.Max(v.Build, 0));
        }

        private void CreateContent()
        {
            byte[] jpeg = TinyJpeg();
            string home = Path.Combine(this.DomainsFolder, "HomeDomain", "Library");
            string camera = Path.Combine(this.DomainsFolder, "CameraRollDomain", "Media");
            string app = Path.Combine(this.DomainsFolder, "AppDomain-net.whatsapp.WhatsApp");
            string group = Path.Combine(this.DomainsFolder, "AppDomainGroup-group.net.whatsapp.WhatsApp.shared");
            MakeDb(Path.Combine(home, "SMS", "sms.db"),
                "CREATE TABLE handle (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT, service TEXT)",
                "CREATE TABLE message (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, text TEXT, handle_id INTEGER, date INTEGER, is_from_me INTEGER)",
                "INSERT INTO handle (id, service) VALUES ('+15550100001', 'SMS')",
                "INSERT INTO message (text, handle_id, date, is_from_me) VALUES ('Hello from the fake phone', 1, 650000000000000000, 0)",
                "INSERT INTO message (text, handle_id, date, is_from_me) VALUES ('Hi back', 1, 650000060000000000, 1)");
            MakeDb(Path.Combine(home, "AddressBook", "AddressBook.sqlitedb"),
                "CREATE TABLE ABPerson (ROWID INTEGER PRIMARY KEY AUTOINCREMENT, First TEXT, Last TEXT, Organization TEXT)",
                "CREATE TABLE ABMultiValue (UID INTEGER PRIMARY KEY, record_id INTEGER, property INTEGER, label INTEGER, value TEXT)",
                "INSERT INTO ABPerson (First, Last) VALUES ('Anna', 'Example')",
                "INSERT INTO ABPerson (First, Last) VALUES ('Ben', 'Sample')",
                "INSERT INTO ABMultiValue (record_id, property, value) VALUES (1, 3, '+15550100001')",
                "INSERT INTO ABMultiValue (record_id, property, value) VALUES (2, 3, '+15550100002')");
            WriteFile(Path.Combine(camera, "DCIM", "100APPLE", "IMG_0001.JPG"), jpeg);
            WriteFile(Path.Combine(this.MediaFolder, "DCIM", "100APPLE", "IMG_0001.JPG"), jpeg);
            MakeDb(Path.Combine(this.MediaFolder, "PhotoData", "Photos.sqlite"),
                "CREATE TABLE ZASSET (Z_PK INTEGER PRIMARY KEY, ZKIND INTEGER, ZTRASHEDSTATE INTEGER, ZDIRECTORY VARCHAR, ZFILENAME VARCHAR, "
                    + "ZUUID VARCHAR, ZCLOUDASSETGUID VARCHAR, ZDATECREATED TIMESTAMP, ZADDEDDATE TIMESTAMP, ZMODIFICATIONDATE TIMESTAMP, "
                    + "ZLATITUDE FLOAT, ZLONGITUDE FLOAT)",
                "CREATE TABLE ZADDITIONALASSETATTRIBUTES (Z_PK INTEGER PRIMARY KEY, ZASSET INTEGER, ZORIGINALFILENAME VARCHAR, "
                    + "ZORIGINALFILESIZE INTEGER, ZTIMEZONENAME VARCHAR, ZTIMEZONEOFFSET INTEGER, ZCREATORBUNDLEID VARCHAR)",
                "INSERT INTO ZASSET VALUES (1, 0, 0, 'DCIM/100APPLE', 'IMG_0001.JPG', '" + Guid.NewGuid().ToString().ToUpperInvariant()
                    + "', NULL, 650000000, 650000010, 650000000, -180.0, -180.0)",
                "INSERT INTO ZADDITIONALASSETATTRIBUTES VALUES (1, 1, 'IMG_0001.JPG', " + jpeg.Length + ", 'GMT', 0, 'com.apple.camera')");
            WriteFile(Path.Combine(camera, "PhotoData", "Photos.sqlite"), File.ReadAllBytes(Path.Combine(this.MediaFolder, "PhotoData", "Photos.sqlite")));
            WriteFile(Path.Combine(this.MediaFolder, "Downloads", "readme.txt"), Encoding.UTF8.GetBytes("Files of the fake iPhone's media folder.\n"));
            WriteFile(Path.Combine(app, "Library", "Preferences", "net.whatsapp.WhatsApp.plist"),
                Encoding.UTF8.GetBytes(Wire.Dict("OwnJabberID", "15550100199@s.whatsapp.net").ToXmlPropertyList()));
            WriteFile(Path.Combine(app, "Documents", "photo.jpg"), jpeg);
            MakeDb(Path.Combine(group, "ChatStorage.sqlite"),
                "CREATE TABLE ZWAMESSAGE (Z_PK INTEGER PRIMARY KEY, ZTEXT VARCHAR, ZFROMJID VARCHAR, ZMESSAGEDATE TIMESTAMP)",
                "INSERT INTO ZWAMESSAGE VALUES (1, 'Hello on WhatsApp', '15550100001@s.whatsapp.net', 650000000)");
            string appGuid = Guid.NewGuid().ToString().ToUpperInvariant();
            NSDictionary whatsapp = Wire.Dict("CFBundleIdentifier", "net.whatsapp.WhatsApp", "CFBundleVersion", "2.21.100",
                "CFBundleShortVersionString", "2.21.10", "CFBundleDisplayName", "WhatsApp", "CFBundleName", "WhatsApp", "ApplicationType", "User",
                "Path", "/private/var/containers/Bundle/Application/" + Guid.NewGuid().ToString().ToUpperInvariant() + "/WhatsApp.app",
                "Container", "/private/var/mobile/Containers/Data/Application/" + appGuid,
                "GroupContainers", Wire.Dict("group.net.whatsapp.WhatsApp.shared", "/private/var/mobile/Containers/Shared/AppGroup/" + Guid.NewGuid().ToString().ToUpperInvariant()),
                "Entitlements", Wire.Dict("com.apple.security.application-groups", Wire.Array("group.net.whatsapp.WhatsApp.shared")));
            Wire.SaveXml(Wire.Dict("net.whatsapp.WhatsApp", whatsapp), Path.Combine(this.dataFolder, "Apps.plist"));
        }

        private static void WriteFile(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static void MakeDb(string path, params string[] statements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + path))
            {
                db.Open();
                foreach (string sql in statements)
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, db))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        // A 1x1 grey baseline JPEG: one-code Huffman tables, DC difference 0 and end of block.
        private static byte[] TinyJpeg()
        {
            List<byte> j = new List<byte> { 0xFF, 0xD8, 0xFF, 0xDB, 0x00, 0x43, 0x00 };
            for (int i = 0; i < 64; i++)
            {
                j.Add(1);
            }
            j.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x01, 0x00, 0x01, 0x01, 0x01, 0x11, 0x00 });
            foreach (byte tableClass in new byte[] { 0x00, 0x10 })
            {
                j.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, tableClass, 0x01 });
                j.AddRange(new byte[15]);
                j.Add(0x00);
            }
            j.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, 0x3F, 0xFF, 0xD9 });
            return j.ToArray();
        }

        private static byte[] BlankPng(int width, int height)
        {
            byte[] raw = new byte[(width * 3 + 1) * height];
            Array.Fill(raw, (byte)0xFF);
            for (int y = 0; y < height; y++)
            {
                raw[y * (width * 3 + 1)] = 0;
            }
            MemoryStream z = new MemoryStream();
            using (ZLibStream zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                zs.Write(raw, 0, raw.Length);
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] ihdr = new byte[13];
            Wire.Int32BE(width).CopyTo(ihdr, 0);
            Wire.Int32BE(height).CopyTo(ihdr, 4);
            ihdr[8] = 8;
            ihdr[9] = 2;
            PngChunk(png, "IHDR", ihdr);
            PngChunk(png, "IDAT", z.ToArray());
            PngChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void PngChunk(Stream png, string type, byte[] data)
        {
            byte[] body = new byte[data.Length + 4];
            Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            png.Write(Wire.Int32BE(data.Length));
            png.Write(body);
            png.Write(Wire.Int32BE((int)~crc));
        }

        private NSDictionary LoadPlist(string name)
        {
            string path = Path.Combine(this.dataFolder, name);
            lock (this.sync)
            {
                return File.Exists(path) ? (NSDictionary)PropertyListParser.Parse(new FileInfo(path)) : new NSDictionary();
            }
        }

        private void SavePlist(string name, NSDictionary plist)
        {
            lock (this.sync)
            {
                Wire.SaveXml(plist, Path.Combine(this.dataFolder, name));
            }
        }

        private string BackupPassword
        {
            get { return Wire.Str(this.LoadPlist("State.plist"), "BackupPassword"); }
            set
            {
                lock (this.sync)
                {
                    NSDictionary state = this.LoadPlist("State.plist");
                    state.Remove("BackupPassword");
                    if (!string.IsNullOrEmpty(value))
                    {
                        state.Add("BackupPassword", value);
                    }
                    this.SavePlist("State.plist", state);
                }
            }
        }

        private string SystemBUID()
        {
            string path = Path.Combine(this.dataFolder, "SystemBUID");
            lock (this.sync)
            {
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, Guid.NewGuid().ToString().ToUpperInvariant());
                }
                return File.ReadAllText(path).Trim();
            }
        }

        // Where a backup domain's files live on a real phone; AppDomain paths come from Apps.plist.
        private string DevicePath(string domain, string relativePath)
        {
            string root;
            switch (domain)
            {
                case "KeychainDomain": root = "/var/Keychains"; break;
                case "MobileDeviceDomain": root = "/var/MobileDevice"; break;
                case "DatabaseDomain": root = "/var/db"; break;
                case "SystemPreferencesDomain": root = "/var/preferences"; break;
                case "WirelessDomain": root = "/var/wireless"; break;
                case "ManagedPreferencesDomain": root = "/var/Managed Preferences"; break;
                case "RootDomain": root = "/var/root"; break;
                default: root = "/var/mobile"; break;
            }
            if (domain.StartsWith("AppDomain-") || domain.StartsWith("AppDomainGroup-"))
            {
                string id = domain.Substring(domain.IndexOf('-') + 1);
                bool isGroup = domain.StartsWith("AppDomainGroup-");
                root = (isGroup ? "/var/mobile/Containers/Shared/AppGroup/" : "/var/mobile/Containers/Data/Application/") + id;
                foreach (KeyValuePair<string, NSObject> app in this.LoadPlist("Apps.plist"))
                {
                    NSDictionary info = (NSDictionary)app.Value;
                    string path = isGroup ? Wire.Str(info.ObjectForKey("GroupContainers") as NSDictionary, id) : app.Key == id ? Wire.Str(info, "Container") : null;
                    if (path != null)
                    {
                        root = path.StartsWith("/private/") ? path.Substring(8) : path;
                    }
                }
            }
            return string.IsNullOrEmpty(relativePath) ? root : root + "/" + relativePath;
        }
    }
}
