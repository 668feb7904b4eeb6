// Stand-in for iTunes' MobileDevice library (AMRecoveryModeDevice*). A machine without iTunes
// reports no iTunes version and opens no recovery-mode device.
using System;
using ZALRELIN.Device.DFU;

namespace ZALRELIN.Device.IOS.Interop
{
    public static class AppleMobileDevice
    {
        public static Version iTunesVersion
        {
            get { return new Version(0, 0); }
        }

        public static IUSBIOInterface OpenRecoveryModeDevice(string devicePath)
        {
            return null;
        }

        public static bool AMRecoveryModeDeviceSetAutoBoot(IUSBIOInterface device, bool autoBoot)
        {
            return false;
        }

        public static bool AMRecoveryModeDeviceReboot(IUSBIOInterface device)
        {
            return false;
        }
    }
}
