using System;
using System.IO;
using ZALRELIN.Models;

namespace ZALRELIN.Configuration
{
    /// <summary>
    /// Application settings, read once from environment variables:
    /// ZALRELIN_APPDATA, ZALRELIN_IOS_CACHE_PATH, ZALRELIN_IOS_RESTORE_FOLDER,
    /// ZALRELIN_APPLE_SERVICE_PATH, ZALRELIN_DEVELOPER_IMAGE_URL.
    /// Unset paths default to folders under the user's local application-data folder.
    /// </summary>
    public class BaseConfig
    {
        private static readonly Lazy<string> appDataPath = new Lazy<string>(ReadAppDataPath);
        private static readonly Lazy<BaseConfig> instance = new Lazy<BaseConfig>(() => new BaseConfig());

        private readonly WorkingDirectoryConfig workingDirectory;
        private readonly DriversConfig drivers;
        private readonly string developerImageUrl;

        private BaseConfig()
        {
            string appData = MyAppDataPath;
            this.workingDirectory = new WorkingDirectoryConfig(
                Read("ZALRELIN_IOS_CACHE_PATH", Path.Combine(appData, "iOSCache")),
                Read("ZALRELIN_IOS_RESTORE_FOLDER", Path.Combine(appData, "iOSRestore")));
            this.drivers = new DriversConfig(
                Read("ZALRELIN_APPLE_SERVICE_PATH", Path.Combine(appData, "Drivers", "AppleMobileDeviceService.exe")));
            this.developerImageUrl = Read("ZALRELIN_DEVELOPER_IMAGE_URL", "http://downloads.example/developer/");
        }

        public static BaseConfig Instance
        {
            get
            {
                return instance.Value;
            }
        }

        public static string MyAppDataPath
        {
            get
            {
                return appDataPath.Value;
            }
        }

        public WorkingDirectoryConfig WorkingDirectory
        {
            get
            {
                return this.workingDirectory;
            }
        }

        public DriversConfig Drivers
        {
            get
            {
                return this.drivers;
            }
        }

        /// <summary>
        /// Base URL the developer-disk-image zips are downloaded from (the zip name is appended).
        /// </summary>
        public string DeveloperImageUrl
        {
            get
            {
                return this.developerImageUrl;
            }
        }

        private static string ReadAppDataPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root))
            {
                root = Path.GetTempPath();
            }
            return Read("ZALRELIN_APPDATA", Path.Combine(root, "ZALRELIN"));
        }

        private static string Read(string variable, string defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
        }
    }
}
