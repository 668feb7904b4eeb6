namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Collections.Generic;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     The device's lockdown values (GetValue without domain), loaded on first use and again once made dirty.
    /// </summary>
    public class AMDeviceInfo : IOSInfo
    {
        private readonly AMDevice device;
        private readonly object syncObject = new object();
        private NSDictionary values = new NSDictionary();
        private bool dirty = true;

        internal AMDeviceInfo(AMDevice device)
        {
            this.device = device;
        }

        public Version ProductVersion
        {
            get
            {
                string text = this.GetString("ProductVersion");
                if (!string.IsNullOrEmpty(text) && text.IndexOf('.') < 0)
                {
                    text += ".0";
                }
                Version version;
                return Version.TryParse(text, out version) ? version : new Version(0, 0);
            }
        }

        public string UDID
        {
            get
            {
                string udid = this.GetString("UniqueDeviceID");
                return string.IsNullOrEmpty(udid) ? this.device.UDID : udid;
            }
        }

        /// <summary>
        ///     Set once the backup password has been checked for this device.
        /// </summary>
        public bool BackupWillEncryptChecked { get; set; }

        public string HardwareModel
        {
            get { return this.GetString("HardwareModel"); }
        }

        public string Model
        {
            get { return this.GetString("ModelNumber"); }
        }

        public string DeviceName
        {
            get { return this.GetString("DeviceName"); }
        }

        public string DisplayName
        {
            get { return this.GetString("DeviceName"); }
        }

        public string SerialNumber
        {
            get { return this.GetString("SerialNumber"); }
        }

        public string ProductType
        {
            get { return this.GetString("ProductType"); }
        }

        public string BuildVersion
        {
            get { return this.GetString("BuildVersion"); }
        }

        public string IMEI
        {
            get { return this.GetString("InternationalMobileEquipmentIdentity"); }
        }

        public long UniqueChipID
        {
            get { return this.Values.TryGetValue("UniqueChipID", 0L); }
        }

        public int BoardId
        {
            get { return this.Values.TryGetValue("BoardId", 0); }
        }

        public int ChipId
        {
            get { return this.Values.TryGetValue("ChipID", 0); }
        }

        /// <summary>
        ///     Asks the device now whether it is locked with its passcode.
        /// </summary>
        public bool PasswordProtected
        {
            get
            {
                if (!this.device.IsArrived)
                {
                    return false;
                }
                using (Session session = this.device.NewSession)
                {
                    object value;
                    session.Client.StartSession();
                    if (session.Client.GetValue(null, "PasswordProtected", out value) == LockdownErrorCode.Success && value is bool)
                    {
                        return (bool)value;
                    }
                }
                return false;
            }
        }

        /// <summary>
        ///     The values are loaded again on next use.
        /// </summary>
        public void MakeDirted()
        {
            lock (this.syncObject)
            {
                this.dirty = true;
            }
        }

        /// <summary>
        ///     Loads every value: in a session when the host is paired, else the values an unpaired host may read.
        /// </summary>
        public bool LoadInfo()
        {
            lock (this.syncObject)
            {
                if (!this.device.IsArrived)
                {
                    return false;
                }
                using (Session session = this.device.NewSession)
                {
                    LockdownClient client = session.Client;
                    LockdownErrorCode code = client.StartSession();
                    if (code != LockdownErrorCode.Success && code != LockdownErrorCode.MissingPairRecord)
                    {
                        Loger.WriteLine("[AMDevice] load info without session: " + code, LogLevel.Info);
                    }
                    if (code == LockdownErrorCode.MuxConnect || code == LockdownErrorCode.Crypto)
                    {
                        return false;
                    }

                    object value;
                    code = client.GetValue(null, null, out value);
                    NSDictionary dict = value as NSDictionary;
                    if (code != LockdownErrorCode.Success || dict == null)
                    {
                        Loger.WriteLine("[AMDevice] load info failed: " + code, LogLevel.Error);
                        return false;
                    }
                    this.values = dict;
                    this.dirty = false;
                    return true;
                }
            }
        }

        /// <summary>
        ///     The device image for the device's enclosure color: color name -> image.
        /// </summary>
        public object GetLargeIconWithColor(object largeIcon)
        {
            if (largeIcon == null)
            {
                return null;
            }
            string color = this.GetString("DeviceEnclosureColor");
            if (string.IsNullOrEmpty(color))
            {
                color = this.GetString("DeviceColor") ?? string.Empty;
            }
            Dictionary<string, object> images = new Dictionary<string, object>();
            images.Add(color, largeIcon);
            return images;
        }

        private NSDictionary Values
        {
            get
            {
                lock (this.syncObject)
                {
                    if (this.dirty)
                    {
                        this.LoadInfo();
                    }
                    return this.values;
                }
            }
        }

        private string GetString(string key)
        {
            return this.Values.TryGetString(key);
        }
    }
}
