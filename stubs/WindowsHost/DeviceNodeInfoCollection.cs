// Stand-in for the child nodes (USB interfaces) of a Windows device-tree node. Without a device
// manager no interfaces are known: the collection is empty and finds nothing.
using System.Collections;
using System.Collections.Generic;

namespace ZALRELIN.Device.Interop
{
    public class DeviceNodeInfoCollection : IEnumerable<IDeviceNodeInfo>
    {
        public IDeviceNodeInfo Find(ushort classId, ushort subClassId, ushort protocolId, bool recursive)
        {
            return null;
        }

        public IEnumerator<IDeviceNodeInfo> GetEnumerator()
        {
            yield break;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
