namespace ZALRELIN.Device.IOS.Protocols
{
    using ZALRELIN;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     Looks an app up through com.apple.mobile.installation_proxy; AppInfo is the Lookup reply
    ///     ("LookupResult/&lt;appId&gt;" holds the app's attributes, empty when it is not installed).
    /// </summary>
    internal class LookupAppTask : AsyncTask
    {
        private const string ServiceName = "com.apple.mobile.installation_proxy";

        private AMDevice device;
        private string appId;

        public LookupAppTask(AMDevice device, string appId, SyncCompletedHandler completed, object userState) : base(completed, userState)
        {
            this.device = device;
            this.appId = appId;
        }

        public NSDictionary AppInfo { get; private set; }

        protected override bool OnWork(object workUserState)
        {
            using (Service service = new Service(this.device, ServiceName))
            {
                if (!service.Start())
                {
                    this.ErrorText = "Start " + ServiceName + " failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }

                NSArray bundleIds = new NSArray();
                bundleIds.Add(this.appId);
                NSDictionary options = new NSDictionary();
                options.Add("ApplicationType", "Any");
                options.Add("BundleIDs", bundleIds);
                NSDictionary request = new NSDictionary();
                request.Add("Command", "Lookup");
                request.Add("ClientOptions", options);
                if (!service.SendPacket(PListHelper.ToPlist(request)))
                {
                    this.ErrorText = "Send Lookup failed";
                    Loger.WriteLine(this.ErrorText, LogLevel.Error);
                    return false;
                }

                NSDictionary reply;
                while (!this.IsCancelled && service.ReceivePacket(out reply) && reply != null)
                {
                    if (reply.ContainsKey("Error"))
                    {
                        this.ErrorText = reply.TryGetString("Error");
                        Loger.WriteLine(string.Format("Lookup {0} failed: {1}", this.appId, this.ErrorText), LogLevel.Error);
                        return false;
                    }
                    if (reply.ContainsKey("LookupResult"))
                    {
                        this.AppInfo = reply;
                        return true;
                    }
                    if (reply.TryGetString("Status") == "Complete")
                    {
                        break;
                    }
                }
                this.ErrorText = "No Lookup result";
                return false;
            }
        }
    }
}
