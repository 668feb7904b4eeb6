using System;
using ZALRELIN.Common;
using ZALRELIN.Device.Interop;

namespace ZALRELIN.Device
{
    /// <summary>
    /// Describes one USB device a connection is made to.
    /// </summary>
    public class USBDeviceBaseInfo
    {
        // Apple's USB multiplexor interface: vendor class 0xFF, subclass 0xFE, protocol 2.
        private const ushort MuxClassId = 0xFF;
        private const ushort MuxSubClassId = 0xFE;
        private const ushort MuxProtocolId = 2;

        private readonly object syncObject = new object();
        private int updateCount;

        public USBDeviceBaseInfo(string id, string psn, DeviceNodeInfo deviceNode)
        {
            this.Id = id;
            this.PSN = psn;
            this.DeviceNode = deviceNode;
        }

        public string Id { get; private set; }

        public string PSN { get; private set; }

        public DeviceWorkingMode WorkingMode { get; set; }

        public DeviceNodeInfo DeviceNode { get; private set; }

        public string Model { get; set; }

        public string FriendlyName { get; set; }

        public object LargeIcon { get; private set; }

        public object AlternateImages { get; set; }

        public Version OSVersion { get; set; }

        /// <summary>
        /// Finds the interface of the device node the connection talks through.
        /// </summary>
        public IDeviceNodeInfo FindExpectInterface()
        {
            DeviceNodeInfo node = this.DeviceNode;
            if (node == null)
            {
                return null;
            }

            return node.Children.Find(MuxClassId, MuxSubClassId, MuxProtocolId, true);
        }

        public void BeginUpdate()
        {
            lock (this.syncObject)
            {
                this.updateCount++;
            }
        }

        public void EndUpdate()
        {
            lock (this.syncObject)
            {
                if (this.updateCount == 0 || --this.updateCount > 0)
                {
                    return;
                }
            }

            Loger.WriteLine(string.Format("[USBDeviceBaseInfo] {0} updated: {1} ({2}), OS {3}", this.PSN, this.FriendlyName, this.Model, this.OSVersion), LogLevel.Info);
        }
    }
}
