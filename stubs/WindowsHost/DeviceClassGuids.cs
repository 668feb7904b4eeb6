// Stand-in for the Windows device setup class GUIDs (devguid.h).
using System;

namespace ZALRELIN.Device.Interop
{
    public static class DeviceClassGuids
    {
        // GUID_DEVCLASS_USBDEVICE: the class newer iTunes drivers put an iOS device in.
        public static readonly Guid NewiTunesClassGUID = new Guid("88BAE032-5A81-49F0-BC3D-A4FF138216D6");
    }
}
