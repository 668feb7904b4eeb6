/*
 * Holds two static paths for the backup encryption code: a cache directory taken from BaseConfig,
 * which the static constructor creates on first use if it is missing, and the native library's log
 * file path under the app data folder.
 */
using System;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    static class iTunesConfig
    {
        public static readonly string LocalTempPath = BaseConfig.Instance.WorkingDirectory.iOSCachePath;
        public static String LogPath = System.IO.PathUtils.Combine(ZALRELIN.Configuration.BaseConfig.MyAppDataPath, "Log", "iTunes", "iTunesEncrypt.log");
        static iTunesConfig()
        {
            if (!System.IO.Directory.Exists(LocalTempPath))
            {
                System.IO.Directory.CreateDirectory(LocalTempPath);
            }
        }
    }
}
