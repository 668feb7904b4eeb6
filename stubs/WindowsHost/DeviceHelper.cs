// Stand-in for Windows' Plug and Play manager (CM_* device-install events, device notifications
// to a window). A machine without it has no driver installs pending and no window to notify.
using System;

namespace ZALRELIN.Device.Interop
{
    public static class DeviceHelper
    {
        public static bool IsPendingInstallEvents(string deviceId, int timeout)
        {
            return false;
        }

        public static bool StartListen(string deviceId, IntPtr wndOwner)
        {
            return false;
        }
    }
}
