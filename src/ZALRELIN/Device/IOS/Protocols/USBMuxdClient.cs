namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Buffers.Binary;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using ZALRELIN.Common;
    using ZALRELIN.Device.IOS.Models;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A client of usbmuxd (after libusbmuxd). The address comes from USBMUXD_SOCKET_ADDRESS
    ///     ("UNIX:/path" or "host:port"), by default UNIX:/var/run/usbmuxd, on Windows 127.0.0.1:27015.
    /// </summary>
    internal class USBMuxdClient : IDisposable
    {
        private const int HeaderSize = 16;
        private const int MaxPacketLength = 16 * 1024 * 1024;

        private static int protocolVersion = 1;
        private static int lastTag;

        private readonly int timeout;
        private Socket socket;

        public USBMuxdClient()
            : this(5000)
        {
        }

        /// <param name="timeout">milliseconds a request waits for its answer, 0 for ever</param>
        public USBMuxdClient(int timeout)
        {
            this.timeout = timeout;
        }

        /// <summary>
        ///     1: plist messages, 0: binary messages.
        /// </summary>
        public static int ProtocolVersion
        {
            get { return protocolVersion; }
            set { protocolVersion = value; }
        }

        public bool Connect()
        {
            this.Close();
            Socket s = null;
            try
            {
                EndPoint endPoint = GetEndPoint();
                if (endPoint is UnixDomainSocketEndPoint)
                {
                    s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                }
                else
                {
                    s = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                s.Connect(endPoint);
                s.ReceiveTimeout = this.timeout;
                s.SendTimeout = this.timeout;
                this.socket = s;
                return true;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[usbmuxd] connect failed: " + ex.Message, LogLevel.Info);
                if (s != null)
                {
                    s.Dispose();
                }
                return false;
            }
        }

        public void Close()
        {
            Socket s = this.socket;
            this.socket = null;
            if (s != null)
            {
                try
                {
                    s.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                s.Dispose();
            }
        }

        public void Dispose()
        {
            this.Close();
        }

        public bool send_listen_packet()
        {
            if (protocolVersion == 0)
            {
                return this.SendPacket(usbmuxd_msgtype.LISTEN, new byte[0], 0);
            }
            return this.SendPlistMessage("Listen", null);
        }

        public bool send_exit_listen_packet()
        {
            return this.SendPlistMessage("ExitListen", null);
        }

        public bool send_list_devices_packet()
        {
            if (protocolVersion == 0)
            {
                // the binary protocol has no device list
                return false;
            }
            return this.SendPlistMessage("ListDevices", null);
        }

        /// <summary>
        ///     Reads the answer to a request: code is the result number of a Result message,
        ///     OK for an answer with content (plist holds it).
        /// </summary>
        public bool usbmuxd_get_result(out usbmuxd_result code, out NSPropertyList plist)
        {
            usbmuxd_header header;
            byte[] payload;
            int received;
            usbmuxd_result ret = this.receive_packet(out header, out payload, out plist, out received);
            if (ret != usbmuxd_result.OK)
            {
                code = ret;
                return false;
            }
            if (header.message == usbmuxd_msgtype.RESULT)
            {
                if (payload.Length < 4)
                {
                    code = usbmuxd_result.BadPacket;
                    return false;
                }
                code = (usbmuxd_result)BinaryPrimitives.ReadInt32LittleEndian(payload);
                return true;
            }
            if (header.message == usbmuxd_msgtype.PLIST && plist != null)
            {
                code = usbmuxd_result.OK;
                return true;
            }
            code = usbmuxd_result.BadPacket;
            return false;
        }

        /// <summary>
        ///     Reads one packet. Plist Attached/Detached/Result messages come back as DEVICE_ADD (payload: usbmuxd_device_record),
        ///     DEVICE_REMOVE (payload: the device id) and RESULT (payload: the result number); plist holds every plist message.
        /// </summary>
        public usbmuxd_result receive_packet(out usbmuxd_header header, out byte[] payload, out NSPropertyList plist, out int received)
        {
            header = new usbmuxd_header();
            payload = null;
            plist = null;
            received = 0;

            Socket s = this.socket;
            if (s == null)
            {
                return usbmuxd_result.NotConnect;
            }
            try
            {
                byte[] head = new byte[HeaderSize];
                usbmuxd_result ret = this.ReceiveExact(s, head, HeaderSize);
                if (ret != usbmuxd_result.OK)
                {
                    return ret;
                }
                header.length = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(head, 0, 4));
                header.version = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(head, 4, 4));
                header.message = (usbmuxd_msgtype)BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(head, 8, 4));
                header.tag = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(head, 12, 4));
                if (header.length < HeaderSize || header.length > MaxPacketLength)
                {
                    Loger.WriteLine("[usbmuxd] bad packet length " + header.length, LogLevel.Error);
                    return usbmuxd_result.BadPacket;
                }

                byte[] body = new byte[header.length - HeaderSize];
                ret = this.ReceiveExact(s, body, body.Length);
                if (ret != usbmuxd_result.OK)
                {
                    return ret;
                }
                received = header.length;
                payload = body;

                if (header.message == usbmuxd_msgtype.PLIST)
                {
                    using (MemoryStream ms = new MemoryStream(body))
                    {
                        plist = NSPropertyList.FromStream(ms);
                    }
                    if (plist.ContectType == NSDataType.Dictionary)
                    {
                        NSDictionary dict = plist.ContentDict;
                        switch (dict.TryGetValue("MessageType", string.Empty))
                        {
                            case "Attached":
                                header.message = usbmuxd_msgtype.DEVICE_ADD;
                                payload = GetDeviceRecord(dict);
                                break;
                            case "Detached":
                                header.message = usbmuxd_msgtype.DEVICE_REMOVE;
                                payload = new byte[4];
                                BinaryPrimitives.WriteInt32LittleEndian(payload, dict.TryGetValue("DeviceID", 0));
                                break;
                            case "Result":
                                header.message = usbmuxd_msgtype.RESULT;
                                payload = new byte[4];
                                BinaryPrimitives.WriteInt32LittleEndian(payload, dict.TryGetValue("Number", (int)usbmuxd_result.Unknown));
                                break;
                        }
                    }
                }
                return usbmuxd_result.OK;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
            {
                return usbmuxd_result.Timeout;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is IOException)
            {
                return usbmuxd_result.NotConnect;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[usbmuxd] bad packet: ", ex);
                return usbmuxd_result.BadPacket;
            }
        }

        public bool usbmuxd_read_pair_record(string udid, out byte[] data)
        {
            data = null;
            NSDictionary dict = new NSDictionary();
            dict.Add("PairRecordID", udid);
            usbmuxd_result code;
            NSPropertyList plist;
            if (!this.Request("ReadPairRecord", dict, out code, out plist) || code != usbmuxd_result.OK || plist == null)
            {
                return false;
            }
            data = plist.ContentDict.TryGetValue<byte[]>("PairRecordData", null);
            return data != null;
        }

        public bool usbmuxd_save_pair_record(string udid, byte[] data)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("PairRecordID", udid);
            dict.Add("PairRecordData", data);
            AMDeviceId device = DeviceListener.Devices.FindDevice(udid);
            if (device != null)
            {
                dict.Add("DeviceID", device.Id);
            }
            usbmuxd_result code;
            NSPropertyList plist;
            return this.Request("SavePairRecord", dict, out code, out plist) && code == usbmuxd_result.OK;
        }

        public bool usbmuxd_delete_pair_record(string udid)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("PairRecordID", udid);
            usbmuxd_result code;
            NSPropertyList plist;
            return this.Request("DeletePairRecord", dict, out code, out plist) && code == usbmuxd_result.OK;
        }

        public bool usbmuxd_read_buid(out string buid)
        {
            buid = null;
            usbmuxd_result code;
            NSPropertyList plist;
            if (!this.Request("ReadBUID", null, out code, out plist) || code != usbmuxd_result.OK || plist == null)
            {
                return false;
            }
            buid = plist.ContentDict.TryGetString("BUID");
            return !string.IsNullOrEmpty(buid);
        }

        /// <summary>
        ///     Opens a new usbmuxd connection and turns it into a connection to the device's port.
        ///     Returns that socket (the caller owns it) or null.
        /// </summary>
        public Socket usbmuxd_connect(int deviceId, int port)
        {
            ushort networkPort = (ushort)(((port & 0xff) << 8) | ((port >> 8) & 0xff));
            bool switched = false;
            while (this.Connect())
            {
                bool sent;
                int version = protocolVersion;
                if (version == 0)
                {
                    byte[] request = new byte[8];
                    BinaryPrimitives.WriteInt32LittleEndian(request, deviceId);
                    BinaryPrimitives.WriteUInt16BigEndian(new Span<byte>(request, 4, 2), (ushort)port);
                    sent = this.SendPacket(usbmuxd_msgtype.CONNECT, request, 0);
                }
                else
                {
                    NSDictionary dict = new NSDictionary();
                    dict.Add("DeviceID", deviceId);
                    dict.Add("PortNumber", (int)networkPort);
                    sent = this.SendPlistMessage("Connect", dict);
                }

                usbmuxd_result code;
                NSPropertyList plist;
                if (sent && this.usbmuxd_get_result(out code, out plist))
                {
                    if (code == usbmuxd_result.OK)
                    {
                        Socket s = this.socket;
                        this.socket = null;
                        s.ReceiveTimeout = 0;
                        s.SendTimeout = 0;
                        return s;
                    }
                    if (code == usbmuxd_result.BADVERSION && !switched)
                    {
                        protocolVersion = version == 1 ? 0 : 1;
                        switched = true;
                        continue;
                    }
                    Loger.WriteLine(string.Format("[usbmuxd] connect to device {0} port {1} failed: {2}", deviceId, port, code), LogLevel.Error);
                }
                break;
            }
            this.Close();
            return null;
        }

        private bool Request(string messageType, NSDictionary fields, out usbmuxd_result code, out NSPropertyList plist)
        {
            code = usbmuxd_result.NotConnect;
            plist = null;
            if (protocolVersion == 0)
            {
                // pair records and the BUID exist only in the plist protocol
                return false;
            }
            if (this.socket == null && !this.Connect())
            {
                return false;
            }
            return this.SendPlistMessage(messageType, fields) && this.usbmuxd_get_result(out code, out plist);
        }

        private bool SendPlistMessage(string messageType, NSDictionary fields)
        {
            NSDictionary dict = new NSDictionary();
            dict.Add("MessageType", messageType);
            dict.Add("ClientVersionString", "ZALRELIN.Device.IOS");
            dict.Add("ProgName", "ZALRELIN");
            dict.Add("kLibUSBMuxVersion", 3);
            if (fields != null)
            {
                foreach (var item in fields)
                {
                    dict[item.Key] = item.Value;
                }
            }
            return this.SendPacket(usbmuxd_msgtype.PLIST, new NSPropertyList(dict).GetBytes(NSPropertyListFormat.Xml), 1);
        }

        private bool SendPacket(usbmuxd_msgtype message, byte[] payload, int version)
        {
            Socket s = this.socket;
            if (s == null)
            {
                return false;
            }
            byte[] packet = new byte[HeaderSize + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(packet, 0, 4), packet.Length);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(packet, 4, 4), version);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(packet, 8, 4), (int)message);
            BinaryPrimitives.WriteInt32LittleEndian(new Span<byte>(packet, 12, 4), Interlocked.Increment(ref lastTag));
            Buffer.BlockCopy(payload, 0, packet, HeaderSize, payload.Length);
            try
            {
                int sent = 0;
                while (sent < packet.Length)
                {
                    sent += s.Send(packet, sent, packet.Length - sent, SocketFlags.None);
                }
                return true;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                Loger.WriteLine("[usbmuxd] send failed: " + ex.Message, LogLevel.Error);
                return false;
            }
        }

        private usbmuxd_result ReceiveExact(Socket s, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                if (this.timeout <= 0)
                {
                    // wait for ever, but give up when the task reading is cancelled
                    while (!s.Poll(500000, SelectMode.SelectRead))
                    {
                        if (AsyncTask.RunningIsCancelled)
                        {
                            return usbmuxd_result.Timeout;
                        }
                    }
                }
                int read = s.Receive(buffer, total, count - total, SocketFlags.None);
                if (read <= 0)
                {
                    return usbmuxd_result.NotConnect;
                }
                total += read;
            }
            return usbmuxd_result.OK;
        }

        private static byte[] GetDeviceRecord(NSDictionary dict)
        {
            NSDictionary properties = dict.TryGetDict("Properties", null) ?? new NSDictionary();
            usbmuxd_device_record record = new usbmuxd_device_record();
            record.deviceId = dict.TryGetValue("DeviceID", properties.TryGetValue("DeviceID", 0));
            record.productId = (ushort)properties.TryGetValue("ProductID", 0);
            record.serialNumber = properties.TryGetValue("SerialNumber", string.Empty);
            record.locationId = (int)(uint)properties.TryGetValue("LocationID", (long)0);

            int size = Marshal.SizeOf(typeof(usbmuxd_device_record));
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(record, ptr, false);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }

        private static EndPoint GetEndPoint()
        {
            string address = Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS");
            if (string.IsNullOrEmpty(address))
            {
                address = OSUtils.IsWindows ? "127.0.0.1:27015" : "UNIX:/var/run/usbmuxd";
            }
            if (address.StartsWith("UNIX:", StringComparison.OrdinalIgnoreCase))
            {
                return new UnixDomainSocketEndPoint(address.Substring(5));
            }

            int colon = address.LastIndexOf(':');
            string host = address.Substring(0, colon).Trim('[', ']');
            int port = int.Parse(address.Substring(colon + 1));
            IPAddress ip;
            if (!IPAddress.TryParse(host, out ip))
            {
                ip = Dns.GetHostAddresses(host)[0];
            }
            return new IPEndPoint(ip, port);
        }
    }
}
