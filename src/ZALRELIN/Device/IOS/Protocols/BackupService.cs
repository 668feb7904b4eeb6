namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Text;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     com.apple.mobilebackup2: a DeviceLink service that answers Hello once started, then takes
    ///     Backup, Restore and ChangePassword requests and drives the host with DL messages.
    /// </summary>
    public class BackupService : MobileSyncService
    {
        public static readonly string ServiceName = "com.apple.mobilebackup2";

        private const int HelloTimeout = 30000;

        private readonly AMDevice device;

        public BackupService(AMDevice device)
            : base(device, ServiceName)
        {
            this.device = device;
        }

        /// <summary>
        ///     After the DeviceLink version exchange, Hello with the supported protocol versions. Stops the service when it fails.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();
            if (!this.Started)
            {
                return;
            }

            NSArray versions = new NSArray();
            versions.Add(2.0);
            versions.Add(2.1);
            NSDictionary hello = new NSDictionary();
            hello.Add("SupportedProtocolVersions", versions);
            NSDictionary response;
            this.Socket.ReceiveTimeout = HelloTimeout;
            if (this.SendMessage("Hello", hello) && this.ReceiveMessage(out response)
                && response.TryGetString("MessageName") == "Response" && response.TryGetValue("ErrorCode", -1) == 0)
            {
                this.Socket.ReceiveTimeout = 0;
                Loger.WriteLine("mobilebackup2 protocol version " + response.TryGetValue("ProtocolVersion", 0.0), LogLevel.Info);
                return;
            }
            Loger.WriteLine("mobilebackup2 Hello failed", LogLevel.Error);
            this.Stop();
        }

        public bool StartBackup(AppleBackupOptions options)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("ForceFullBackup", (options & AppleBackupOptions.ForceFullBackup) != 0);
            return this.SendRequest("Backup", dict);
        }

        public bool StartRestore(AppleRestoreOptions options, string password)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("RestoreSystemFiles", (options & AppleRestoreOptions.RestoreSystemFiles) != 0);
            dict.Add("RestoreShouldReboot", (options & AppleRestoreOptions.RestoreShouldReboot) != 0);
            dict.Add("RestoreDontCopyBackup", (options & AppleRestoreOptions.RestoreDontCopyBackup) != 0);
            dict.Add("RestorePreserveSettings", (options & AppleRestoreOptions.RestorePreserveSettings) != 0);
            dict.Add("RemoveItemsNotRestored", (options & AppleRestoreOptions.RemoveItemsNotRestored) != 0);
            dict.Add("RestorePreserveCameraRoll", (options & AppleRestoreOptions.RestorePreserveCameraRoll) != 0);
            if (!string.IsNullOrEmpty(password))
            {
                dict.Add("Password", password);
            }
            return this.SendRequest("Restore", dict);
        }

        /// <summary>
        ///     Sets (no old password), changes or clears (no new password) the backup password.
        /// </summary>
        public bool StartChangePassword(string oldPassword, string newPassword)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("TargetIdentifier", this.device.UDID);
            if (!string.IsNullOrEmpty(oldPassword))
            {
                dict.Add("OldPassword", oldPassword);
            }
            if (!string.IsNullOrEmpty(newPassword))
            {
                dict.Add("NewPassword", newPassword);
            }
            return this.SendMessage("ChangePassword", dict);
        }

        public NSPropertyList GetStatusResponse()
        {
            return this.GetStatusResponse(0, BaseBackupTask.EmptyParamStr, new NSDictionary());
        }

        public NSPropertyList GetStatusResponse(NSDictionary dict)
        {
            return this.GetStatusResponse(0, BaseBackupTask.EmptyParamStr, dict);
        }

        public NSPropertyList GetStatusResponse(long value)
        {
            return this.GetStatusResponse(0, BaseBackupTask.EmptyParamStr, value);
        }

        public NSPropertyList GetStatusResponse(string value)
        {
            return this.GetStatusResponse(0, value, new NSDictionary());
        }

        /// <summary>
        ///     A status response failing the listed files with the error.
        /// </summary>
        public NSPropertyList GetErrorPacket(List<string> errors, int errorCode, string errorText)
        {
            if (string.IsNullOrEmpty(errorText))
            {
                errorText = "Multi status";
            }
            NSDictionary files = new NSDictionary();
            foreach (string fileName in errors)
            {
                NSDictionary error = new NSDictionary();
                error.Add("DLFileErrorString", errorText);
                error.Add("DLFileErrorCode", errorCode);
                files[fileName] = error;
            }
            return this.GetStatusResponse(errorCode, errorText, files);
        }

        public void SendDisconnect()
        {
            NSArray array = new NSArray();
            array.Add("DLMessageDisconnect");
            array.Add(BaseBackupTask.EmptyParamStr);
            this.SendPacket(array, NSPropertyListFormat.Binary);
        }

        /// <summary>
        ///     Sends a 4-byte big-endian number (0 ends a file upload).
        /// </summary>
        public void Send(int value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(data, value);
            this.SendRawPacket(data, 0);
        }

        /// <summary>
        ///     The backup file id: lowercase hex SHA-1 of "domain-relativePath".
        /// </summary>
        public static string GetBackupFileId(string domain, string path)
        {
            byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(domain + "-" + path));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>
        ///     A backup's Manifest.plist for the device.
        /// </summary>
        public static NSDictionary GetManifestPlist(AMDevice device, bool willEncrypt)
        {
            AMDeviceInfo info = device.Info;
            NSDictionary lockdown = new NSDictionary();
            lockdown.Add("BuildVersion", info.BuildVersion ?? string.Empty);
            lockdown.Add("DeviceName", info.DeviceName ?? string.Empty);
            lockdown.Add("ProductType", info.ProductType ?? string.Empty);
            lockdown.Add("ProductVersion", info.ProductVersion.ToString());
            lockdown.Add("SerialNumber", info.SerialNumber ?? string.Empty);
            lockdown.Add("UniqueDeviceID", info.UDID ?? string.Empty);

            NSDictionary dict = new NSDictionary();
            dict.Add("Applications", new NSDictionary());
            dict.Add("Date", DateTime.UtcNow);
            dict.Add("IsEncrypted", willEncrypt);
            dict.Add("Lockdown", lockdown);
            dict.Add("SystemDomainsVersion", info.ProductVersion.Major >= 10 ? "24.0" : "20.0");
            dict.Add("Version", info.ProductVersion.Major >= 10 ? "10.0" : "9.1");
            dict.Add("WasPasscodeSet", false);
            return dict;
        }

        private NSPropertyList GetStatusResponse(long code, string status, object value)
        {
            NSArray array = new NSArray();
            array.Add("DLMessageStatusResponse");
            array.Add(code);
            array.Add(status ?? BaseBackupTask.EmptyParamStr);
            array.Add(value);
            return new NSPropertyList(array);
        }

        /// <summary>
        ///     A request about the device's own backup: TargetIdentifier, SourceIdentifier, Options.
        /// </summary>
        private bool SendRequest(string messageName, NSDictionary options)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("TargetIdentifier", this.device.UDID);
            dict.Add("SourceIdentifier", this.device.UDID);
            dict.Add("Options", options);
            return this.SendMessage(messageName, dict);
        }

        private bool SendMessage(string messageName, NSDictionary dict)
        {
            dict["MessageName"] = messageName;
            NSArray array = new NSArray();
            array.Add("DLMessageProcessMessage");
            array.Add(dict);
            return this.SendPacket(array, NSPropertyListFormat.Binary);
        }

        private bool ReceiveMessage(out NSDictionary message)
        {
            message = null;
            NSPropertyList plist;
            if (!this.ReceiveBinaryPacket(out plist) || plist.ContectType != NSDataType.Array)
            {
                return false;
            }
            NSArray array = plist.ContentArray;
            if (array.Count < 2 || !"DLMessageProcessMessage".Equals(array[0]))
            {
                return false;
            }
            message = array[1] as NSDictionary;
            return message != null;
        }
    }
}
