/*
 * Returns a device screenshot, first making sure developer mode is on. It runs DeveloperModeTask
 * with weight 0.9, then reads the image through ScreenshotrService. A successful mount is
 * remembered in bOpenDeveloped, so later calls skip straight to the capture. isWorking stops a
 * second mount attempt from starting while one is in progress. Reading ScreenImage runs the whole
 * flow again each time.
 */
using System;
using ZALRELIN.Device.IOS.Protocols.Location;

namespace ZALRELIN.Device.IOS.Protocols.Screenshotr
{
    class ScreenshotrTask : AsyncTask
    {
        bool bOpenDeveloped;
        AMDevice device;
        private byte[] byImage;
        bool isWorking;

        public ScreenshotrTask(AMDevice device, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.device = device; this.bOpenDeveloped = false;
            this.isWorking = false;
        }

        protected override bool OnWork(object workUserState)
        {
            return GetScreenImage();
        }

        bool GetScreenImage()
        {
            try
            {
                // A failed mount leaves bOpenDeveloped false. No capture is tried, and the next
                // call retries the mount.
                if (!bOpenDeveloped && !isWorking)
                {
                    isWorking = true;
                    if (ExecuteTask(new Location.DeveloperModeTask(device, Location.DeveloperDo.InDeveloper, null, null), 0.9))
                    {
                        bOpenDeveloped = true;
                    }
                    isWorking = false;
                }
                if (bOpenDeveloped)
                {
                    using (ScreenshotrService service = new ScreenshotrService(device))
                    {
                        byImage = service.GetCurrentScreenImage();
                    }
                }
            }
            catch (Exception ex)
            {
                Common.Loger.WriteLine("GetScreenImage failed:", ex);
            }
            // Progress is always reported as complete. The result only tells whether byImage holds
            // data.
            OnProgress(100);
            return byImage != null;
        }

        public byte[] ScreenImage
        {
            get
            {
                GetScreenImage();
                return byImage;
            }
        }
    }
}
