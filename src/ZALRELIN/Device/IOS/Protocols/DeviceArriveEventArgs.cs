namespace ZALRELIN.Device.IOS.Protocols
{
    using System;

    public class DeviceArriveEventArgs : EventArgs
    {
        public DeviceArriveEventArgs(bool isArrived)
        {
            this.IsArrived = isArrived;
        }

        /// <summary>
        ///     true: the device came (usbmuxd attached it); false: it went.
        /// </summary>
        public bool IsArrived { get; private set; }
    }
}
