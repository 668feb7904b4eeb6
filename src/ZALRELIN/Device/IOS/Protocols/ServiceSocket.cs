namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Buffers.Binary;
    using System.IO;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A connection to a device port through usbmuxd, plain or TLS.
    /// </summary>
    public class ServiceSocket
    {
        private const int MaxPacketLength = 64 * 1024 * 1024;

        private Socket socket;
        private Stream stream;
        private bool closed;

        internal ServiceSocket(Socket socket)
        {
            this.socket = socket;
            this.stream = new NetworkStream(socket, false);
        }

        public bool Connected
        {
            get
            {
                Socket s = this.socket;
                if (this.closed || s == null)
                {
                    return false;
                }
                try
                {
                    // readable with nothing to read: the device closed the connection
                    return s.Connected && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        ///     Milliseconds a receive waits, 0 for ever.
        /// </summary>
        internal int ReceiveTimeout
        {
            get { return this.socket.ReceiveTimeout; }
            set
            {
                try
                {
                    this.socket.ReceiveTimeout = value;
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        ///     Milliseconds a send waits, 0 for ever.
        /// </summary>
        internal int SendTimeout
        {
            get { return this.socket.SendTimeout; }
            set
            {
                try
                {
                    this.socket.SendTimeout = value;
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        ///     Receives count bytes unless the connection ends first; returns the bytes received.
        /// </summary>
        public int FixSizeReceive(byte[] buffer, int offset, int count)
        {
            int total = 0;
            try
            {
                while (total < count)
                {
                    int read = this.stream.Read(buffer, offset + total, count - total);
                    if (read <= 0)
                    {
                        break;
                    }
                    total += read;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                if (!this.closed)
                {
                    Loger.WriteLine("ServiceSocket receive failed: " + ex.Message, LogLevel.Error);
                }
            }
            return total;
        }

        public bool Send(byte[] buffer, int offset, int count)
        {
            try
            {
                this.stream.Write(buffer, offset, count);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                if (!this.closed)
                {
                    Loger.WriteLine("ServiceSocket send failed: " + ex.Message, LogLevel.Error);
                }
                return false;
            }
        }

        /// <summary>
        ///     Sends a packet with a 4-byte big-endian length.
        /// </summary>
        internal bool SendPacket(byte[] data, int offset, int count)
        {
            byte[] packet = new byte[count + 4];
            BinaryPrimitives.WriteInt32BigEndian(packet, count);
            Buffer.BlockCopy(data, offset, packet, 4, count);
            return this.Send(packet, 0, packet.Length);
        }

        /// <summary>
        ///     Receives a packet with a 4-byte big-endian length; null when the connection failed.
        /// </summary>
        internal byte[] ReceivePacket()
        {
            byte[] header = new byte[4];
            if (this.FixSizeReceive(header, 0, 4) != 4)
            {
                return null;
            }
            int length = BinaryPrimitives.ReadInt32BigEndian(header);
            if (length < 0 || length > MaxPacketLength)
            {
                Loger.WriteLine("ServiceSocket bad packet length " + length, LogLevel.Error);
                return null;
            }
            byte[] data = new byte[length];
            if (this.FixSizeReceive(data, 0, length) != length)
            {
                return null;
            }
            return data;
        }

        internal bool SendPlist(object root, NSPropertyListFormat format)
        {
            byte[] data = new NSPropertyList(root).GetBytes(format);
            return this.SendPacket(data, 0, data.Length);
        }

        /// <summary>
        ///     Receives a plist packet (XML or binary); null when none could be read.
        /// </summary>
        internal NSPropertyList ReceivePlist()
        {
            byte[] data = this.ReceivePacket();
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    return NSPropertyList.FromStream(ms);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("ServiceSocket bad plist packet: ", ex);
                return null;
            }
        }

        /// <summary>
        ///     Switches the connection to TLS as the client, with the host certificate; the device's certificate is not checked.
        /// </summary>
        internal bool StartTls(X509Certificate2 hostCertificate)
        {
            try
            {
                SslStream ssl = new SslStream(this.stream, false);
                SslClientAuthenticationOptions options = new SslClientAuthenticationOptions();
                options.TargetHost = "iPhone";
                options.ClientCertificates = new X509CertificateCollection(new X509Certificate[] { hostCertificate });
                options.EnabledSslProtocols = SslProtocols.None;
                options.CertificateRevocationCheckMode = X509RevocationMode.NoCheck;
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                options.LocalCertificateSelectionCallback = (sender, host, local, remote, issuers) => hostCertificate;
                ssl.AuthenticateAsClient(options);
                this.stream = ssl;
                return true;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("ServiceSocket TLS handshake failed: ", ex);
                return false;
            }
        }

        internal void Close()
        {
            this.closed = true;
            Stream s = this.stream;
            Socket sock = this.socket;
            try
            {
                if (sock != null)
                {
                    sock.Shutdown(SocketShutdown.Both);
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (s != null)
                {
                    s.Dispose();
                }
                if (sock != null)
                {
                    sock.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
