namespace ZALRELIN.Device.IOS.USBCommand
{
    /// <summary>
    ///     An installed app as the installation proxy reports it.
    /// </summary>
    internal class iOSAppItem
    {
        public iOSAppItem(string versionname, string path)
        {
            this.versionname = versionname;
            this.path = path;
        }

        // CFBundleVersion
        public string versionname { get; private set; }

        // the app bundle's path on the device
        public string path { get; private set; }
    }
}
