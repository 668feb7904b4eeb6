namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Buffers.Binary;
    using System.Net.Sockets;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A lockdown service of the device: started through a lockdown session, then reached through usbmuxd.
    ///     Packets are plists or raw bytes behind a 4-byte big-endian length.
    /// </summary>
    public class Service : IDisposable
    {
        private readonly AMDevice device;
        private readonly string serviceName;
        private readonly object syncObject = new object();
        private ServiceSocket socket;
        private bool started;

        public Service(AMDevice device, string serviceName)
        {
            this.device = device;
            this.serviceName = serviceName;
        }

        public bool Started
        {
            get { return this.started; }
        }

        public ServiceSocket Socket
        {
            get { return this.socket; }
        }

        /// <summary>
        ///     Starts and connects the service (com.apple.mobilebackup2 with the escrow bag).
        /// </summary>
        public bool Start()
        {
            return this.StartInternal(this.serviceName == BackupService.ServiceName, true, true) == LockdownErrorCode.Success;
        }

        /// <param name="withEscrowBag">send the pair record's escrow bag with StartService (lets a locked device start it)</param>
        /// <param name="connect">connect to the port lockdownd gives; false only asks lockdownd whether the service may start</param>
        /// <param name="notifyStarted">call OnStarted once connected (the derived service's handshake)</param>
        public LockdownErrorCode StartInternal(bool withEscrowBag, bool connect, bool notifyStarted)
        {
            lock (this.syncObject)
            {
                if (this.started)
                {
                    return LockdownErrorCode.Success;
                }
                if (!this.device.IsArrived)
                {
                    return LockdownErrorCode.DeviceDisconnected;
                }

                int port = 0;
                bool enableSsl = false;
                PairRecordData pairRecord;
                using (Session session = new Session(this.device.Id))
                {
                    LockdownClient client = session.Client;
                    LockdownErrorCode code = client.StartSession();
                    if (code == LockdownErrorCode.Success)
                    {
                        code = client.StartService(this.serviceName, withEscrowBag, out port, out enableSsl);
                    }
                    if (code != LockdownErrorCode.Success)
                    {
                        Loger.WriteLine(string.Format("Start service {0} failed: {1}", this.serviceName, code), LogLevel.Info);
                        return code;
                    }
                    pairRecord = client.PairRecord;
                }

                if (!connect)
                {
                    return LockdownErrorCode.Success;
                }

                Socket deviceSocket;
                using (USBMuxdClient mux = new USBMuxdClient(5000))
                {
                    deviceSocket = mux.usbmuxd_connect(this.device.Id, port);
                }
                if (deviceSocket == null)
                {
                    return LockdownErrorCode.MuxConnect;
                }
                ServiceSocket serviceSocket = new ServiceSocket(deviceSocket);
                if (enableSsl)
                {
                    bool secured;
                    try
                    {
                        secured = serviceSocket.StartTls(pairRecord.GetHostCertificate());
                    }
                    catch (Exception ex)
                    {
                        Loger.WriteLine("Service host certificate unusable: ", ex);
                        secured = false;
                    }
                    if (!secured)
                    {
                        serviceSocket.Close();
                        return LockdownErrorCode.Crypto;
                    }
                }

                this.socket = serviceSocket;
                this.started = true;
                if (notifyStarted)
                {
                    this.OnStarted();
                    if (!this.started)
                    {
                        return LockdownErrorCode.InvalidResponse;
                    }
                }
                return LockdownErrorCode.Success;
            }
        }

        public void Stop()
        {
            ServiceSocket s;
            lock (this.syncObject)
            {
                s = this.socket;
                this.socket = null;
                this.started = false;
            }
            if (s != null)
            {
                s.Close();
                this.OnStoped();
            }
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStoped()
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        /// <summary>
        ///     Sends data behind its 4-byte big-endian length.
        /// </summary>
        public bool SendPacket(byte[] data)
        {
            return this.SendPacket(data, 0, data.Length);
        }

        public bool SendPacket(byte[] data, int offset, int count)
        {
            ServiceSocket s = this.socket;
            return s != null && s.SendPacket(data, offset, count);
        }

        /// <summary>
        ///     Sends data as it is; timeout in milliseconds, 0 for ever.
        /// </summary>
        public bool SendRawPacket(byte[] data, int timeout)
        {
            return this.SendRawPacket(data, 0, data.Length, timeout);
        }

        public bool SendRawPacket(byte[] data, int offset, int count, int timeout)
        {
            ServiceSocket s = this.socket;
            if (s == null)
            {
                return false;
            }
            s.SendTimeout = timeout;
            return s.Send(data, offset, count);
        }

        /// <summary>
        ///     Receives a plist packet whose root is a dictionary, waiting for ever.
        /// </summary>
        public bool ReceivePacket(out NSDictionary dict)
        {
            return this.ReceivePacket(out dict, 0);
        }

        /// <param name="timeout">milliseconds, 0 for ever</param>
        public bool ReceivePacket(out NSDictionary dict, int timeout)
        {
            dict = null;
            ServiceSocket s = this.socket;
            if (s == null)
            {
                return false;
            }
            s.ReceiveTimeout = timeout;
            NSPropertyList plist = s.ReceivePlist();
            s.ReceiveTimeout = 0;
            if (plist == null || plist.ContectType != NSDataType.Dictionary)
            {
                return false;
            }
            dict = plist.ContentDict;
            return true;
        }

        /// <summary>
        ///     Receives the start of a packet with a 4-byte big-endian length: up to count bytes of it.
        ///     Returns the bytes read (0 for an empty packet, -1 on failure); remainingBytes is what is left of the packet,
        ///     to be read with Socket.FixSizeReceive.
        /// </summary>
        public int ReceivePacket(byte[] buffer, int offset, int count, out int remainingBytes)
        {
            remainingBytes = 0;
            ServiceSocket s = this.socket;
            if (s == null)
            {
                return -1;
            }
            byte[] header = new byte[4];
            if (s.FixSizeReceive(header, 0, 4) != 4)
            {
                return -1;
            }
            int length = BinaryPrimitives.ReadInt32BigEndian(header);
            if (length < 0)
            {
                return -1;
            }
            int wanted = Math.Min(length, count);
            int read = s.FixSizeReceive(buffer, offset, wanted);
            if (read != wanted)
            {
                return -1;
            }
            remainingBytes = length - read;
            return read;
        }
    }
}
