namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// The identity of a device as recovery mode reports it.
    /// </summary>
    public interface IRecoveryModeInfo
    {
        string ProductType { get; }

        string Model { get; }

        string HardwareModel { get; }

        string SerialNumber { get; }

        string UniqueDeviceID { get; }

        int BoardId { get; }

        int ChipId { get; }

        long UniqueChipID { get; }
    }
}
