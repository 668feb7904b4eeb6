using System;

namespace ZALRELIN.Device.Connection
{
    /// <summary>
    /// What is ready, and what still has to be done, before a device can be connected.
    /// </summary>
    [Flags]
    public enum DeviceConnectPrepareStatus
    {
        Noway = 0,
        HasIntegrityDriver = 1,
        IsDriverReady = 2,
        ReadyForDriverInstall = 4,
        ReadyForConnected = 8,
        Ready = 16,
        InstallPrivateInstallerService = 32,
        FixNetworkComponent = 64,
        EnterNormalMode = 128,
        ConnectDevice = 256
    }
}
