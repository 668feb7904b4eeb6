// Stand-in for a node of Windows' device tree (SetupAPI / CfgMgr32). Without a device manager,
// a node is what the host learned from usbmuxd: a started USB device with the given product id
// and serial number, no setup class, no device path, no child interfaces and no WPD node.
using System;

namespace ZALRELIN.Device.Interop
{
    public class DeviceNodeInfo : IDeviceNodeInfo
    {
        private readonly DeviceNodeInfoCollection children = new DeviceNodeInfoCollection();

        public DeviceNodeInfo(string id, ushort pid, string serialNumber)
        {
            this.Id = id;
            this.PID = pid;
            this.SerialNumber = serialNumber;
        }

        public string Id { get; private set; }

        public DeviceNodeStatus Status
        {
            get { return DeviceNodeStatus.Started; }
        }

        public int ClassId
        {
            get { return 0; }
        }

        public int SubClassId
        {
            get { return 0; }
        }

        public int ProtocolId
        {
            get { return 0; }
        }

        public ushort PID { get; private set; }

        public string SerialNumber { get; private set; }

        public Guid ClassGuid
        {
            get { return Guid.Empty; }
        }

        public string DevicePath
        {
            get { return string.Empty; }
        }

        public IDeviceNodeInfo WpdNode
        {
            get { return null; }
        }

        public DeviceNodeInfoCollection Children
        {
            get { return this.children; }
        }

        public void Refresh(bool recursive)
        {
        }
    }
}
