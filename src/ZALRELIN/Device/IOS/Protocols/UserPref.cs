/*
 * Reads and writes device pairing records and the host's system BUID. Most operations try usbmuxd
 * first through USBMuxdClient and fall back to a lockdown folder on disk when the call fails. That
 * folder is under CommonApplicationData on Windows, /var/db/lockdown on macOS, and
 * /var/lib/lockdown elsewhere. Files are written as XML plists, while usbmuxd receives binary
 * plists. The "_pairing" record, SaveSystemBuid and GenerateSystemBuid work without usbmuxd.
 * Errors are logged and returned as false.
 */
using System;
using System.Text;

namespace ZALRELIN.Device.IOS.Protocols
{
    public static class UserPref 
    {
        /// <summary>
        /// Appended to the udid to name a second, disk-only record, so "abc" maps to
        /// "abc_pairing.plist".
        /// </summary>
        const string suffix_pairing = "_pairing";

        /// <summary>
        /// Returns the raw record bytes. The file is read only when usbmuxd fails, and success
        /// needs one Read to fill the whole buffer. An empty file gives a zero-length array and
        /// true.
        /// </summary>
        public static bool ReadPairData(string udid, out byte[] pairData)
        {
            bool result = false;
            pairData = null;

            using (USBMuxdClient client = new USBMuxdClient())
            {
                result = client.usbmuxd_read_pair_record(udid, out pairData);
            }
            if (!result)
            {
                try
                {
                    string fileName = GetPairRecordPath(udid);
                    if (System.IO.File.Exists(fileName))
                    {
                        using (System.IO.FileStream stream = System.IO.File.OpenRead(fileName))
                        {
                            pairData = new byte[stream.Length];
                            result = stream.Read(pairData, 0, pairData.Length) == pairData.Length;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ZALRELIN.Common.Loger.WriteLine("Read PairRecord Error: ", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when neither usbmuxd nor the file yields data.
        /// </summary>
        public static PairRecordData ReadPairRecord(string udid)
        {
            byte[] pairData = null;
            if (ReadPairData(udid, out pairData))
            {
                return new PairRecordData(pairData, false);
            }
            return null;
        }

        public static bool SavePairRecord(string udid, PairRecordData pairData)
        {
            return SavePairRecord(udid, pairData.ToPList(true));
        }

        public static bool SavePairRecord(string udid, Serialization.NSDictionary pairDict)
        {
            bool result = false;
            // The binary bytes are only for usbmuxd. The file fallback saves the dictionary itself
            // as XML.
            byte[] pdata = new Serialization.NSPropertyList(pairDict).GetBytes(Serialization.NSPropertyListFormat.Binary);
            using (USBMuxdClient client = new USBMuxdClient())
            {
                result = client.usbmuxd_save_pair_record(udid, pdata);
            }
            if (!result)
            {
                result = SavePairRecordFile(GetPairRecordPath(udid), pairDict);
            }
            return result;
        }

        /// <summary>
        /// Writes only to disk, at the path for udid plus "_pairing".
        /// </summary>
        public static bool SavePairingRecord(string udid, PairRecordData pairRecord)
        {
            Serialization.NSDictionary dict = pairRecord.ToPList(true);
            return SavePairRecordFile(GetPairRecordPath(udid + suffix_pairing), dict);
        }

        public static bool SavePairRecordFile(string fileName, Serialization.NSDictionary pairDict)
        {
            bool result = false;
            try
            {
                // The parent folder is created first, so saving also works when no lockdown folder
                // exists yet.
                System.IO.FileInfo info = new System.IO.FileInfo(fileName);
                if (!info.Directory.Exists)
                {
                    info.Directory.Create();
                }
                pairDict.Save(fileName, Serialization.NSPropertyListFormat.Xml);
                result = true;
            }
            catch (Exception ex)
            {
                ZALRELIN.Common.Loger.WriteLine("Save PairRecord Error: ", ex);
            }
            return result;
        }

        /// <summary>
        /// The disk fallback treats an already missing file as a successful delete.
        /// </summary>
        public static bool DeletePairRecord(string udid)
        {
            bool result = false;

            using (USBMuxdClient client = new USBMuxdClient())
            {
                result = client.usbmuxd_delete_pair_record(udid);
            }
            if (!result)
            {
                try
                {
                    System.IO.FileInfo info = new System.IO.FileInfo(GetPairRecordPath(udid));
                    if (info.Exists)
                    {
                        info.Delete();
                    }
                    result = true;
                }
                catch (Exception ex)
                {
                    ZALRELIN.Common.Loger.WriteLine("Save PairRecord Error: ", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// Disk only. An absent file counts as deleted.
        /// </summary>
        public static bool DeletePairingRecord(string udid)
        {
            bool result = false;
            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(GetPairRecordPath(udid + suffix_pairing));
                if (info.Exists)
                {
                    info.Delete();
                }
                result = true;
            }
            catch (Exception ex)
            {
                ZALRELIN.Common.Loger.WriteLine("Save PairRecord Error: ", ex);
            }

            return result;
        }

        /// <summary>
        /// buid is first assigned by the usbmuxd call. The fallback reads the SystemBUID key, and
        /// an empty or missing value gives false.
        /// </summary>
        public static bool ReadSystemBuid(out string buid)
        {
            bool result = false;
            using (USBMuxdClient client = new USBMuxdClient())
            {
                result = client.usbmuxd_read_buid(out buid);
            }
            if (!result)
            {
                try
                {
                    string fileName = GetSystemConfigurationPath();
                    if (System.IO.File.Exists(fileName))
                    {
                        Serialization.NSPropertyList list = Serialization.NSPropertyList.FromFile(fileName);
                        buid = list.ContentDict.TryGetString("SystemBUID");
                        result = !string.IsNullOrEmpty(buid);
                    }
                }
                catch (Exception ex)
                {
                    ZALRELIN.Common.Loger.WriteLine("Get SystemBuid Error: ", ex);
                }
            }
            return result;
        }

        /// <summary>
        /// The udid is inserted unchanged into the file name, for example
        /// /var/lib/lockdown/&lt;udid&gt;.plist on Linux.
        /// </summary>
        public static string GetPairRecordPath(string udid)
        {
            if (ZALRELIN.Common.OSUtils.IsWindows)
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("Apple\\Lockdown\\{0}.plist", udid));
            }
            else if (ZALRELIN.Common.OSUtils.IsMacOSX)
            {
                return string.Format("/var/db/lockdown/{0}.plist", udid);
            }
            else { return string.Format("/var/lib/lockdown/{0}.plist", udid); }
        }

        static string GetSystemConfigurationPath()
        {
            if (ZALRELIN.Common.OSUtils.IsWindows)
            {
                return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Apple\\Lockdown\\SystemConfiguration.plist");
            }
            else if (ZALRELIN.Common.OSUtils.IsMacOSX)
            {
                return "/var/db/lockdown/SystemConfiguration.plist";
            }
            else { return "/var/lib/lockdown/SystemConfiguration.plist"; }
        }

        /// <summary>
        /// Makes a new random GUID formatted by GuidHelper. It is not stored until SaveSystemBuid
        /// is called.
        /// </summary>
        public static string GenerateSystemBuid()
        {
            return ZALRELIN.Common.GuidHelper.ToUUIDString(Guid.NewGuid());
        }

        /// <summary>
        /// Overwrites the configuration file with a dictionary holding only SystemBUID. Any other
        /// keys in that file are lost.
        /// </summary>
        public static bool SaveSystemBuid(string buid)
        {
            bool result = false;
            try
            {
                string fileName = GetSystemConfigurationPath();
                System.IO.FileInfo info = new System.IO.FileInfo(fileName);
                if (!info.Directory.Exists)
                {
                    info.Directory.Create();
                }

                Serialization.NSDictionary dict = new Serialization.NSDictionary();
                dict.Add("SystemBUID", buid);
                dict.Save(fileName, Serialization.NSPropertyListFormat.Xml);
                result = true;
            }
            catch (Exception ex)
            {
                ZALRELIN.Common.Loger.WriteLine("Get SystemBuid Error: ", ex);
            }
            return result;
        }
    }
}
