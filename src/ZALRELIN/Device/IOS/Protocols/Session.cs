namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Net.Sockets;
    using ZALRELIN.Common;

    /// <summary>
    ///     A connection to the device's lockdownd (port 62078 through usbmuxd). Disposing it stops its session and closes it.
    /// </summary>
    internal class Session : IDisposable
    {
        private const int LockdownPort = 62078;
        private const string LockdownType = "com.apple.mobile.lockdown";

        private LockdownClient client;

        public Session(int deviceId)
        {
            Socket socket;
            using (USBMuxdClient mux = new USBMuxdClient(5000))
            {
                socket = mux.usbmuxd_connect(deviceId, LockdownPort);
            }
            this.client = new LockdownClient(deviceId, socket);
            if (socket != null)
            {
                string type = this.client.QueryType();
                if (type != LockdownType)
                {
                    Loger.WriteLine(string.Format("[Lockdown] device {0} answers as {1}", deviceId, type), LogLevel.Error);
                    this.client.Close();
                }
            }
        }

        /// <summary>
        ///     The lockdown client; its requests fail with MuxConnect when the connection could not be made.
        /// </summary>
        public LockdownClient Client
        {
            get { return this.client; }
        }

        public void Dispose()
        {
            this.client.Close();
        }
    }
}
