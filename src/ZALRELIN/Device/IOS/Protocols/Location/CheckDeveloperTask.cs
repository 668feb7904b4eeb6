/*
 * Asks the device's image-mounter service whether a developer disk image is already mounted, and
 * remembers a positive answer. CheckDeveloper starts a DeveloperService, sends the lookup request
 * and waits for one reply, using a timeout value of 30000. The image counts as mounted when the
 * reply holds a non-empty ImageSignature array. A reply with an Error key whose text mentions
 * DeviceLocked sets ErrorText and ErrorCode -31, and DeveloperModeTask reads both after running
 * this task. OnWork and IsDeveloper both run the same check.
 */
using System;

namespace ZALRELIN.Device.IOS.Protocols.Location
{
    public class CheckDeveloperTask : AsyncTask
    {
        private AMDevice device;
        /// <summary>
        /// Once true, later calls return at once with no service round trip. A false result is not
        /// cached, so each call asks the device again.
        /// </summary>
        private bool bCheck;
        public CheckDeveloperTask(AMDevice device,SyncCompletedHandler completed,object userstate)
            :base(completed,userstate)
        {
            this.device=device;
        }

        protected override bool OnWork(object userstate)
        {
            return CheckDeveloper();
        }

        bool CheckDeveloper()
        {
            Common.Loger.WriteLine("Start Check Developer", Common.LogLevel.Fatal);
            if (!bCheck)
            {
                Common.Loger.WriteLine("Start Developer service", Common.LogLevel.Debug);
                Serialization.NSDictionary dict;
                using (DeveloperService service = new DeveloperService(device))
                {
                    Common.Loger.WriteLine("Developer send", Common.LogLevel.Debug);
                    if (service.Start()
                        && service.LookupDevelop())
                    {
                        Common.Loger.WriteLine("Wait Developer recv ", Common.LogLevel.Debug);
                        // A missing reply, a failed receive or a null dictionary all leave bCheck
                        // false and set no error.
                        if (service.ReceivePacket(out dict, 30000) && dict != null)
                        {
                            Common.Loger.WriteLine("Developer recv " + dict.ToString(), Common.LogLevel.Debug);
                            if (dict != null && dict.ContainsKey("ImageSignature"))
                            {
                                object obj = dict["ImageSignature"];
                                // An ImageSignature value that is empty or is not an array counts
                                // as not mounted.
                                if (obj != null && obj is Serialization.NSArray && (obj as Serialization.NSArray).Count > 0)
                                {
                                    bCheck = true;
                                }
                            }
                            else if (dict != null && dict.ContainsKey("Error") && dict.ToString().Contains("DeviceLocked"))
                            {
                                this.ErrorText = "DeviceLocked";
                                this.ErrorCode = -31;
                            }
                        }
                    }

                }
            }
            Common.Loger.WriteLine("End Check Developer", Common.LogLevel.Fatal);
            return bCheck;
        }
        public bool IsDeveloper
        {
            get
            {
                return CheckDeveloper();
            }
        }
    }
}
