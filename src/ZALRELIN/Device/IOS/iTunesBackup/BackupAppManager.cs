namespace ZALRELIN.Device.IOS.iTunesBackup
{
    using ZALRELIN.Device.IOS.Protocols;
    using ZALRELIN.Device.IOS.USBCommand;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     Answers whether apps are installed on the device, through installation-proxy lookups.
    /// </summary>
    internal class BackupAppManager
    {
        private AMDevice device;

        public BackupAppManager(AMDevice device)
        {
            this.device = device;
        }

        /// <summary>
        ///     version: CFBundleShortVersionString, or CFBundleVersion when the app has none.
        /// </summary>
        public bool IsAppInstalled(string bundleId, out string version)
        {
            version = string.Empty;
            NSDictionary app = this.Lookup(bundleId);
            if (app == null)
            {
                return false;
            }

            version = app.TryGetString("CFBundleShortVersionString");
            if (string.IsNullOrEmpty(version))
            {
                version = app.TryGetString("CFBundleVersion") ?? string.Empty;
            }
            return true;
        }

        public iOSAppItem GetAppInfo(string appId)
        {
            NSDictionary app = this.Lookup(appId);
            if (app == null)
            {
                return null;
            }
            return new iOSAppItem(app.TryGetString("CFBundleVersion"), app.TryGetString("Path"));
        }

        private NSDictionary Lookup(string appId)
        {
            LookupAppTask task = new LookupAppTask(this.device, appId, null, null);
            task.Start();
            if (!task.WaitDone() || task.AppInfo == null)
            {
                return null;
            }

            NSDictionary app = task.AppInfo.TryGetDict(string.Format("LookupResult/{0}", appId), null);
            return app != null && app.Count > 0 ? app : null;
        }
    }
}
