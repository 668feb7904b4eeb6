/*
 * Takes one screenshot through com.apple.mobile.screenshotr using MobileSyncService messaging.
 * GetCurrentScreenImage starts the service and sends a binary plist request. It reads one binary
 * reply, takes ScreenShotData from a dictionary in the reply's array, and stops the service. It
 * returns null when nothing was found or an exception was caught and logged. The finalizer also
 * calls Stop when the object is collected.
 */
using System;

namespace ZALRELIN.Device.IOS.Protocols.Screenshotr
{
    class ScreenshotrService : MobileSyncService
    {
        AMDevice device = null;

        public ScreenshotrService(AMDevice device)
            : base(device, "com.apple.mobile.screenshotr")
        {
            this.device = device;
        }

        ~ScreenshotrService()
        {
            this.Stop();
        }

        public Byte[] GetCurrentScreenImage()
        {
            try
            {
                byte[] screenshotData = null;
                Start();
                if (Started && SendScreenshotrPacket())
                {
                    Serialization.NSPropertyList ret = new Serialization.NSPropertyList();
                    // The reply must be a non-empty array; other shapes leave screenshotData null.
                    if (ReceiveBinaryPacket(out ret) && ret != null && ret.ContentArray.Count > 0)
                    {
                        // If several dictionaries hold ScreenShotData, the last one wins.
                        foreach (object res in ret.ContentArray)
                        {
                            if (res != null && res is Serialization.NSDictionary)
                            {
                                Serialization.NSDictionary retNSDict = res as Serialization.NSDictionary;
                                if (retNSDict.ContainsKey("ScreenShotData"))
                                {
                                    // The "as" cast yields null when the value is not a byte
                                    // array.
                                    screenshotData = retNSDict["ScreenShotData"] as byte[];
                                }
                            }
                        }
                    }
                }
                Stop();
                return screenshotData;
            }
            catch (Exception ex)
            {
                ZALRELIN.Common.Loger.WriteLine("GetCurrentScreenImage failed: ", ex);
                return null;
            }
        }

        bool SendScreenshotrPacket()
        {
            // The request is a two-element array: the message name string, then the dictionary
            // that asks for a screenshot.
            Serialization.NSArray array = new Serialization.NSArray();
            Serialization.NSDictionary screen = new Serialization.NSDictionary();
            screen.Add("MessageType", "ScreenShotRequest");

            array.Add("DLMessageProcessMessage");//add name to plist array  
            array.Add(screen);
            return SendPacket(array, Serialization.NSPropertyListFormat.Binary);
        }

    }
}
