// Stand-in for the USB I/O handle iTunes' MobileDevice library gives for a recovery/DFU-mode device.
namespace ZALRELIN.Device.DFU
{
    public interface IUSBIOInterface
    {
        void Close();
    }
}
