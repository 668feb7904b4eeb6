namespace ZALRELIN.Device
{
    /// <summary>
    /// A node of the host's device tree: a USB device or one of its interfaces.
    /// </summary>
    public interface IDeviceNodeInfo
    {
        string Id { get; }

        DeviceNodeStatus Status { get; }

        int ClassId { get; }

        int SubClassId { get; }

        int ProtocolId { get; }
    }
}
