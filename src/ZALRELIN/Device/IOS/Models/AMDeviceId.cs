namespace ZALRELIN.Device.IOS.Models
{
    using System;
    using ZALRELIN.Common;

    /// <summary>
    ///     A device usbmuxd reports: its usbmuxd id and serial number (the UDID).
    /// </summary>
    public class AMDeviceId : IDisposable
    {
        private readonly int id;
        private readonly ushort productId;
        private readonly string udid;
        private bool disposed;

        public AMDeviceId(int deviceId, ushort productId, string serialNumber, int locationId)
        {
            this.id = deviceId;
            this.productId = productId;
            this.udid = serialNumber ?? string.Empty;
        }

        public int Id
        {
            get { return this.id; }
        }

        /// <summary>
        ///     The USB product id (the host's device node carries it).
        /// </summary>
        public ushort ProductId
        {
            get { return this.productId; }
        }

        /// <summary>
        ///     The USB serial number: the UDID without dashes.
        /// </summary>
        public string PSN
        {
            get { return this.udid.Replace("-", string.Empty); }
        }

        public string UDID
        {
            get { return this.udid; }
        }

        /// <summary>
        ///     true until usbmuxd detaches the device.
        /// </summary>
        public bool IsArrived
        {
            get { return !this.disposed; }
        }

        /// <summary>
        ///     Raised when usbmuxd reports the device paired or unpaired.
        /// </summary>
        internal event EventHandler PairChanged;

        public void OnPaired()
        {
            Loger.WriteLine("[DC_Listener] device paired: " + this.udid, LogLevel.Info);
            this.OnPairChanged();
        }

        public void OnUnPaired()
        {
            Loger.WriteLine("[DC_Listener] device unpaired: " + this.udid, LogLevel.Info);
            this.OnPairChanged();
        }

        public void Dispose()
        {
            this.disposed = true;
            this.PairChanged = null;
        }

        private void OnPairChanged()
        {
            EventHandler h = this.PairChanged;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }
    }
}
