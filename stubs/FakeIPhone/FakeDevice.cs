// Stands in for usbmuxd and an iPhone: the usbmuxd side. Plist protocol version 1 over a Unix
// socket (16-byte little-endian header: length, version, message 8 = plist, tag): Listen with
// Attached/Detached, ListDevices, Connect (port in network byte order; afterwards the socket is
// a raw pipe to lockdownd or to a service StartService handed out), Read/Save/DeletePairRecord
// and ReadBUID. Binary (version 0) requests get BADVERSION so a client switches to plists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Claunia.PropertyList;

namespace FakeIPhone
{
    public sealed partial class FakeDevice : IDisposable
    {
        private const int LockdownPort = 62078;
        private readonly string socketPath;
        private readonly string dataFolder;
        private readonly string iosVersion;
        private readonly bool denyPairing;
        private bool locked;
        private DateTime unlockAt = DateTime.MaxValue;
        private Socket listener;
        private volatile bool disposed;
        private readonly object sync = new object();
        private readonly List<Socket> clients = new List<Socket>();
        private readonly List<Socket> deviceSockets = new List<Socket>();
        private readonly List<Stream> listeners = new List<Stream>();
        private readonly Dictionary<int, string> servicePorts = new Dictionary<int, string>();
        private int nextPort = 49152;
        private bool attached;
        private int deviceId;

        public FakeDevice(string socketPath, string dataFolder, string iosVersion = null, bool locked = false, bool denyPairing = false)
        {
            this.socketPath = socketPath;
            this.dataFolder = Path.GetFullPath(dataFolder);
            this.iosVersion = iosVersion;
            this.locked = locked;
            this.denyPairing = denyPairing;
        }

        public string UDID { get; private set; }

        public void Start()
        {
            this.LoadData();
            if (File.Exists(this.socketPath))
            {
                File.Delete(this.socketPath);
            }
            this.listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            this.listener.Bind(new UnixDomainSocketEndPoint(this.socketPath));
            this.listener.Listen(64);
            this.attached = true;
            this.deviceId = 1;
            new Thread(this.AcceptLoop) { IsBackground = true, Name = "usbmuxd" }.Start();
            Log("usbmuxd", "listening on " + this.socketPath + ", device " + this.UDID + " iOS " + this.ProductVersion);
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            try
            {
                this.listener?.Close();
            }
            catch (Exception)
            {
            }
            lock (this.sync)
            {
                foreach (Socket s in this.clients)
                {
                    s.Close();
                }
                this.clients.Clear();
            }
            try
            {
                File.Delete(this.socketPath);
            }
            catch (Exception)
            {
            }
        }

        private static void Log(string who, string text)
        {
            Console.WriteLine("[" + who + "] " + text);
        }

        private void AcceptLoop()
        {
            while (!this.disposed)
            {
                Socket client;
                try
                {
                    client = this.listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                lock (this.sync)
                {
                    this.clients.Add(client);
                }
                new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Socket client)
        {
            NetworkStream stream = new NetworkStream(client, false);
            try
            {
                while (!this.disposed)
                {
                    byte[] header = Wire.ReadExact(stream, 16);
                    int length = BitConverter.ToInt32(header, 0);
                    int version = BitConverter.ToInt32(header, 4);
                    int message = BitConverter.ToInt32(header, 8);
                    int tag = BitConverter.ToInt32(header, 12);
                    byte[] payload = Wire.ReadExact(stream, length - 16);
                    if (version != 1 || message != 8)
                    {
                        byte[] reply = new byte[20];
                        BitConverter.GetBytes(20).CopyTo(reply, 0);
                        BitConverter.GetBytes(1).CopyTo(reply, 8);
                        BitConverter.GetBytes(tag).CopyTo(reply, 12);
                        BitConverter.GetBytes(6).CopyTo(reply, 16);
                        lock (stream)
                        {
                            stream.Write(reply, 0, reply.Length);
                        }
                        Log("usbmuxd", "binary request " + message + " -> BADVERSION");
                        continue;
                    }
                    NSDictionary request = (NSDictionary)PropertyListParser.Parse(payload);
                    string type = Wire.Str(request, "MessageType");
                    if (type == "Connect" && this.Connect(stream, client, tag, request))
                    {
                        return;
                    }
                    else if (type != "Connect")
                    {
                        this.Answer(stream, tag, type, request);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                lock (this.sync)
                {
                    this.listeners.Remove(stream);
                    this.clients.Remove(client);
                    this.deviceSockets.Remove(client);
                }
                client.Close();
            }
        }

        private void Answer(Stream stream, int tag, string type, NSDictionary request)
        {
            string record = Wire.Str(request, "PairRecordID");
            string recordFile = record == null ? null : Path.Combine(this.dataFolder, "PairRecords", Path.GetFileName(record) + ".plist");
            NSDictionary reply;
            switch (type)
            {
                case "Listen":
                    lock (this.sync)
                    {
                        Send(stream, tag, Result(0));
                        this.listeners.Add(stream);
                        if (this.attached)
                        {
                            Send(stream, 0, this.AttachedMessage());
                        }
                    }
                    Log("usbmuxd", "Listen");
                    return;
                case "ListDevices":
                    NSArray list = new NSArray();
                    lock (this.sync)
                    {
                        if (this.attached)
                        {
                            list.Add(this.AttachedMessage());
                        }
                    }
                    reply = Wire.Dict("DeviceList", list);
                    break;
                case "ReadPairRecord":
                    reply = File.Exists(recordFile) ? Wire.Dict("PairRecordData", File.ReadAllBytes(recordFile)) : Result(2);
                    break;
                case "SavePairRecord":
                    Directory.CreateDirectory(Path.GetDirectoryName(recordFile));
                    File.WriteAllBytes(recordFile, Wire.Data(request, "PairRecordData") ?? new byte[0]);
                    reply = Result(0);
                    this.Notify(Wire.Dict("MessageType", "Paired", "DeviceID", this.deviceId));
                    break;
                case "DeletePairRecord":
                    reply = Result(File.Exists(recordFile) ? 0 : 2);
                    File.Delete(recordFile);
                    break;
                case "ReadBUID":
                    reply = Wire.Dict("BUID", this.SystemBUID());
                    break;
                default:
                    reply = Result(1);
                    break;
            }
            Send(stream, tag, reply);
            Log("usbmuxd", type + (record != null ? " " + record : string.Empty));
        }

        private bool Connect(Stream stream, Socket client, int tag, NSDictionary request)
        {
            int port = (int)(((Wire.Long(request, "PortNumber") & 0xFF) << 8) | ((Wire.Long(request, "PortNumber") >> 8) & 0xFF));
            string service = null;
            int result;
            lock (this.sync)
            {
                if (!this.attached || Wire.Long(request, "DeviceID") != this.deviceId)
                {
                    result = 2;
                }
                else if (port == LockdownPort || this.servicePorts.Remove(port, out service))
                {
                    result = 0;
                    this.deviceSockets.Add(client);
                }
                else
                {
                    result = 3;
                }
            }
            Send(stream, tag, Result(result));
            Log("usbmuxd", "Connect " + port + (service != null ? " (" + service + ")" : string.Empty) + " -> " + result);
            if (result != 0)
            {
                return false;
            }
            try
            {
                if (service == null)
                {
                    this.Lockdownd(client, stream);
                }
                else
                {
                    this.RunService(service, stream);
                }
            }
            catch (Exception e)
            {
                if (!(e is EndOfStreamException || e is IOException || e is ObjectDisposedException || e is SocketException))
                {
                    Log(service ?? "lockdownd", "error: " + e.GetBaseException().Message);
                }
            }
            return true;
        }

        private static NSDictionary Result(int number)
        {
            return Wire.Dict("MessageType", "Result", "Number", number);
        }

        private static void Send(Stream stream, int tag, NSDictionary plist)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(plist.ToXmlPropertyList());
            byte[] packet = new byte[data.Length + 16];
            BitConverter.GetBytes(packet.Length).CopyTo(packet, 0);
            BitConverter.GetBytes(1).CopyTo(packet, 4);
            BitConverter.GetBytes(8).CopyTo(packet, 8);
            BitConverter.GetBytes(tag).CopyTo(packet, 12);
            data.CopyTo(packet, 16);
            lock (stream)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }

        private NSDictionary AttachedMessage()
        {
            NSDictionary properties = Wire.Dict("ConnectionSpeed", 480000000, "ConnectionType", "USB", "DeviceID", this.deviceId,
                "LocationID", 0x14100000, "ProductID", 0x12A8, "SerialNumber", this.UDID, "USBSerialNumber", this.UDID.Replace("-", string.Empty));
            return Wire.Dict("MessageType", "Attached", "DeviceID", this.deviceId, "Properties", properties);
        }

        private void Notify(NSDictionary message)
        {
            Stream[] targets;
            lock (this.sync)
            {
                targets = this.listeners.ToArray();
            }
            foreach (Stream s in targets)
            {
                try
                {
                    Send(s, 0, message);
                }
                catch (Exception)
                {
                    lock (this.sync)
                    {
                        this.listeners.Remove(s);
                    }
                }
            }
        }

        // The device leaves the bus (restart, shutdown, recovery) or comes back with a new DeviceID.
        private void SetAttached(bool on)
        {
            Socket[] connections;
            lock (this.sync)
            {
                if (this.disposed || this.attached == on)
                {
                    return;
                }
                this.attached = on;
                this.deviceId += on ? 1 : 0;
                connections = on ? new Socket[0] : this.deviceSockets.ToArray();
                this.deviceSockets.Clear();
                this.servicePorts.Clear();
                this.mountedSignature = on ? this.mountedSignature : null;
            }
            foreach (Socket s in connections)
            {
                s.Close();
            }
            this.Notify(on ? this.AttachedMessage() : Wire.Dict("MessageType", "Detached", "DeviceID", this.deviceId));
            Log("usbmuxd", (on ? "Attached " : "Detached ") + this.UDID);
        }

        private void PowerCycle(bool comeBack)
        {
            new Thread(() =>
            {
                Thread.Sleep(500);
                this.SetAttached(false);
                if (comeBack)
                {
                    Thread.Sleep(3000);
                    this.SetAttached(true);
                }
            }) { IsBackground = true }.Start();
        }

        private int AddServicePort(string service)
        {
            lock (this.sync)
            {
                int port = this.nextPort++;
                this.servicePorts[port] = service;
                return port;
            }
        }
    }
}
