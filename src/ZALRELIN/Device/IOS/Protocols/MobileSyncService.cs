namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A DeviceLink service: binary plist arrays, a version exchange once connected.
    /// </summary>
    public class MobileSyncService : Service
    {
        private const int HandshakeTimeout = 30000;

        protected MobileSyncService(AMDevice device, string serviceName)
            : base(device, serviceName)
        {
        }

        /// <summary>
        ///     DeviceLink version exchange: DLMessageVersionExchange, DLVersionsOk, DLMessageDeviceReady. Stops the service when it fails.
        /// </summary>
        protected override void OnStarted()
        {
            base.OnStarted();
            this.Socket.ReceiveTimeout = HandshakeTimeout;
            bool ready = false;
            NSPropertyList message;
            if (this.ReceiveBinaryPacket(out message) && message.ContectType == NSDataType.Array)
            {
                NSArray array = message.ContentArray;
                if (array.Count >= 3 && "DLMessageVersionExchange".Equals(array[0]))
                {
                    NSArray reply = new NSArray();
                    reply.Add("DLMessageVersionExchange");
                    reply.Add("DLVersionsOk");
                    reply.Add(Convert.ToInt64(array[1]));
                    if (this.SendPacket(reply, NSPropertyListFormat.Binary)
                        && this.ReceiveBinaryPacket(out message) && message.ContectType == NSDataType.Array)
                    {
                        array = message.ContentArray;
                        ready = array.Count > 0 && "DLMessageDeviceReady".Equals(array[0]);
                    }
                }
            }

            if (ready)
            {
                this.Socket.ReceiveTimeout = 0;
            }
            else
            {
                Loger.WriteLine("DeviceLink version exchange failed", LogLevel.Error);
                this.Stop();
            }
        }

        /// <summary>
        ///     Receives one plist packet (binary or XML).
        /// </summary>
        public bool ReceiveBinaryPacket(out NSPropertyList plist)
        {
            ServiceSocket s = this.Socket;
            plist = s != null ? s.ReceivePlist() : null;
            return plist != null;
        }

        public bool SendBinaryPacket(NSPropertyList plist)
        {
            ServiceSocket s = this.Socket;
            if (s == null)
            {
                return false;
            }
            byte[] data = plist.GetBytes(NSPropertyListFormat.Binary);
            return s.SendPacket(data, 0, data.Length);
        }

        protected bool SendPacket(object plist, NSPropertyListFormat format)
        {
            ServiceSocket s = this.Socket;
            return s != null && s.SendPlist(plist, format);
        }
    }
}
