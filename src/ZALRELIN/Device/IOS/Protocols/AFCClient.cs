namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     Client of the AFC packet protocol (com.apple.afc). Every packet starts with a 40-byte little-endian header:
    ///     magic "CFA6LPAA", entire length, this length (header + parameters), packet number, operation;
    ///     the bytes after "this length" are the payload (file data).
    /// </summary>
    public class AFCClient
    {
        private const ulong Magic = 0x4141504C36414643;
        private const int HeaderSize = 40;
        private const int MaxChunkSize = 1048576;

        private const ulong OpStatus = 0x01;
        private const ulong OpData = 0x02;
        private const ulong OpReadDirectory = 0x03;
        private const ulong OpRemovePath = 0x08;
        private const ulong OpMakeDirectory = 0x09;
        private const ulong OpGetFileInfo = 0x0A;
        private const ulong OpGetDeviceInfo = 0x0B;
        private const ulong OpFileOpen = 0x0D;
        private const ulong OpFileOpenResult = 0x0E;
        private const ulong OpFileRead = 0x0F;
        private const ulong OpFileWrite = 0x10;
        private const ulong OpFileSeek = 0x11;
        private const ulong OpFileTell = 0x12;
        private const ulong OpFileTellResult = 0x13;
        private const ulong OpFileClose = 0x14;
        private const ulong OpFileSetSize = 0x15;
        private const ulong OpRenamePath = 0x18;
        private const ulong OpMakeLink = 0x1C;
        private const ulong OpGetFileHash = 0x1D;
        private const ulong OpSetFileModTime = 0x1E;

        // values the device sends as decimal strings
        private static readonly HashSet<string> NumericKeys = new HashSet<string>
        {
            "st_size", "st_blocks", "st_nlink", "st_mtime", "st_birthtime", "FSTotalBytes", "FSFreeBytes", "FSBlockSize"
        };

        private readonly ServiceSocket socket;
        private readonly object syncObject = new object();
        private ulong packetNumber;

        internal AFCClient(ServiceSocket socket)
        {
            this.socket = socket;
        }

        public AFCErrorCode GetDeviceInfo(out NSDictionary info)
        {
            byte[] reply;
            AFCErrorCode ret = this.Request(OpGetDeviceInfo, new byte[0], null, 0, 0, OpData, out reply);
            info = ret == AFCErrorCode.Success ? ToDictionary(reply) : null;
            return ret;
        }

        public AFCErrorCode GetFileInfo(string path, out NSDictionary info)
        {
            byte[] reply;
            AFCErrorCode ret = this.Request(OpGetFileInfo, Strings(path), null, 0, 0, OpData, out reply);
            info = ret == AFCErrorCode.Success ? ToDictionary(reply) : null;
            return ret;
        }

        public AFCErrorCode ReadDirectory(string path, out ICollection<string> contents)
        {
            byte[] reply;
            AFCErrorCode ret = this.Request(OpReadDirectory, Strings(path), null, 0, 0, OpData, out reply);
            contents = ret == AFCErrorCode.Success ? ToStrings(reply) : new List<string>();
            return ret;
        }

        public AFCErrorCode MakeDirectory(string path)
        {
            byte[] reply;
            return this.Request(OpMakeDirectory, Strings(path), null, 0, 0, OpStatus, out reply);
        }

        public AFCErrorCode RemovePath(string path)
        {
            byte[] reply;
            return this.Request(OpRemovePath, Strings(path), null, 0, 0, OpStatus, out reply);
        }

        public AFCErrorCode RenamePath(string path, string newPath)
        {
            byte[] reply;
            return this.Request(OpRenamePath, Strings(path, newPath), null, 0, 0, OpStatus, out reply);
        }

        public AFCErrorCode MakeLink(string linkName, string target, AFCLinkType linkType)
        {
            byte[] reply;
            return this.Request(OpMakeLink, Concat(Number((ulong)linkType), Strings(target, linkName)), null, 0, 0, OpStatus, out reply);
        }

        public AFCErrorCode SetFileModTime(string path, long nanoSecondsSince1970)
        {
            byte[] reply;
            return this.Request(OpSetFileModTime, Concat(Number((ulong)nanoSecondsSince1970), Strings(path)), null, 0, 0, OpStatus, out reply);
        }

        public AFCErrorCode GetFileHashString(string path, out string hash)
        {
            byte[] reply;
            AFCErrorCode ret = this.Request(OpGetFileHash, Strings(path), null, 0, 0, OpData, out reply);
            hash = ret == AFCErrorCode.Success && reply.Length > 0 ? Convert.ToHexStringLower(reply) : string.Empty;
            return ret;
        }

        internal AFCErrorCode FileOpen(string path, AFCFileMode mode, out ulong handle)
        {
            byte[] reply;
            handle = 0;
            AFCErrorCode ret = this.Request(OpFileOpen, Concat(Number((ulong)mode), Strings(path)), null, 0, 0, OpFileOpenResult, out reply);
            if (ret == AFCErrorCode.Success)
            {
                handle = BitConverter.ToUInt64(reply, 0);
            }
            return ret;
        }

        internal AFCErrorCode FileRead(ulong handle, byte[] buffer, int offset, int count, out int bytesRead)
        {
            byte[] reply;
            bytesRead = 0;
            AFCErrorCode ret = this.Request(OpFileRead, Concat(Number(handle), Number((ulong)Math.Min(count, MaxChunkSize))), null, 0, 0, OpData, out reply);
            if (ret == AFCErrorCode.Success)
            {
                bytesRead = Math.Min(reply.Length, count);
                Buffer.BlockCopy(reply, 0, buffer, offset, bytesRead);
            }
            return ret;
        }

        internal AFCErrorCode FileWrite(ulong handle, byte[] buffer, int offset, int count)
        {
            byte[] reply;
            AFCErrorCode ret = AFCErrorCode.Success;
            while (count > 0 && ret == AFCErrorCode.Success)
            {
                int chunk = Math.Min(count, MaxChunkSize);
                ret = this.Request(OpFileWrite, Number(handle), buffer, offset, chunk, OpStatus, out reply);
                offset += chunk;
                count -= chunk;
            }
            return ret;
        }

        internal AFCErrorCode FileSeek(ulong handle, long offset, SeekOrigin origin)
        {
            byte[] reply;
            return this.Request(OpFileSeek, Concat(Number(handle), Number((ulong)origin), Number((ulong)offset)), null, 0, 0, OpStatus, out reply);
        }

        internal AFCErrorCode FileTell(ulong handle, out long position)
        {
            byte[] reply;
            position = 0;
            AFCErrorCode ret = this.Request(OpFileTell, Number(handle), null, 0, 0, OpFileTellResult, out reply);
            if (ret == AFCErrorCode.Success)
            {
                position = (long)BitConverter.ToUInt64(reply, 0);
            }
            return ret;
        }

        internal AFCErrorCode FileSetSize(ulong handle, long size)
        {
            byte[] reply;
            return this.Request(OpFileSetSize, Concat(Number(handle), Number((ulong)size)), null, 0, 0, OpStatus, out reply);
        }

        internal AFCErrorCode FileClose(ulong handle)
        {
            byte[] reply;
            return this.Request(OpFileClose, Number(handle), null, 0, 0, OpStatus, out reply);
        }

        /// <summary>
        ///     Sends one request and reads its reply. A status reply carries the error code; any other reply
        ///     must be of the expected operation and its bytes after the header are returned.
        /// </summary>
        private AFCErrorCode Request(ulong operation, byte[] parameters, byte[] payload, int payloadOffset, int payloadCount, ulong expectedOperation, out byte[] reply)
        {
            reply = null;
            if (this.socket == null || !this.socket.Connected)
            {
                return AFCErrorCode.DaemonNotRunning;
            }

            lock (this.syncObject)
            {
                try
                {
                    ulong number = ++this.packetNumber;
                    int thisLength = HeaderSize + parameters.Length;
                    byte[] packet = new byte[thisLength];
                    WriteHeader(packet, (ulong)(thisLength + payloadCount), (ulong)thisLength, number, operation);
                    Buffer.BlockCopy(parameters, 0, packet, HeaderSize, parameters.Length);
                    if (!this.Send(packet, 0, packet.Length) || (payloadCount > 0 && !this.Send(payload, payloadOffset, payloadCount)))
                    {
                        Loger.WriteLine(string.Format("AFC send operation {0} failed", operation), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    byte[] header = new byte[HeaderSize];
                    if (!this.Receive(header, header.Length))
                    {
                        Loger.WriteLine(string.Format("AFC receive reply of operation {0} failed", operation), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    ulong magic = BitConverter.ToUInt64(header, 0);
                    ulong entireLength = BitConverter.ToUInt64(header, 8);
                    ulong replyThisLength = BitConverter.ToUInt64(header, 16);
                    ulong replyNumber = BitConverter.ToUInt64(header, 24);
                    ulong replyOperation = BitConverter.ToUInt64(header, 32);
                    if (magic != Magic || entireLength < HeaderSize || replyThisLength < HeaderSize || replyThisLength > entireLength || entireLength - HeaderSize > int.MaxValue)
                    {
                        Loger.WriteLine(string.Format("AFC invalid reply header for operation {0}", operation), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    byte[] body = new byte[(int)(entireLength - HeaderSize)];
                    if (body.Length > 0 && !this.Receive(body, body.Length))
                    {
                        Loger.WriteLine(string.Format("AFC receive reply data of operation {0} failed", operation), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    if (replyNumber != number)
                    {
                        Loger.WriteLine(string.Format("AFC reply packet number {0} does not match request {1}", replyNumber, number), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    if (replyOperation == OpStatus && body.Length >= 8 && BitConverter.ToUInt64(body, 0) != 0)
                    {
                        return (AFCErrorCode)(int)BitConverter.ToUInt64(body, 0);
                    }

                    if (replyOperation == OpStatus && expectedOperation == OpData)
                    {
                        // success without data
                        reply = new byte[0];
                        return AFCErrorCode.Success;
                    }

                    if (replyOperation != expectedOperation || ((expectedOperation == OpFileOpenResult || expectedOperation == OpFileTellResult) && body.Length < 8))
                    {
                        Loger.WriteLine(string.Format("AFC unexpected reply operation {0} for operation {1}", replyOperation, operation), LogLevel.Error);
                        return AFCErrorCode.BrokenPipe;
                    }

                    reply = body;
                    return AFCErrorCode.Success;
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    Loger.WriteLine(string.Format("AFC operation {0} failed: ", operation), ex);
                    return AFCErrorCode.BrokenPipe;
                }
            }
        }

        private bool Send(byte[] buffer, int offset, int count)
        {
            return this.socket.Send(buffer, offset, count);
        }

        private bool Receive(byte[] buffer, int count)
        {
            return this.socket.FixSizeReceive(buffer, 0, count) == count;
        }

        private static void WriteHeader(byte[] packet, ulong entireLength, ulong thisLength, ulong number, ulong operation)
        {
            BitConverter.TryWriteBytes(new Span<byte>(packet, 0, 8), Magic);
            BitConverter.TryWriteBytes(new Span<byte>(packet, 8, 8), entireLength);
            BitConverter.TryWriteBytes(new Span<byte>(packet, 16, 8), thisLength);
            BitConverter.TryWriteBytes(new Span<byte>(packet, 24, 8), number);
            BitConverter.TryWriteBytes(new Span<byte>(packet, 32, 8), operation);
        }

        private static byte[] Number(ulong value)
        {
            return BitConverter.GetBytes(value);
        }

        private static byte[] Strings(params string[] values)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (string value in values)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.WriteByte(0);
                }
                return stream.ToArray();
            }
        }

        private static byte[] Concat(params byte[][] parts)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (byte[] part in parts)
                {
                    stream.Write(part, 0, part.Length);
                }
                return stream.ToArray();
            }
        }

        private static List<string> ToStrings(byte[] data)
        {
            List<string> values = new List<string>();
            int start = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0)
                {
                    values.Add(Encoding.UTF8.GetString(data, start, i - start));
                    start = i + 1;
                }
            }
            if (start < data.Length)
            {
                values.Add(Encoding.UTF8.GetString(data, start, data.Length - start));
            }
            return values;
        }

        private static NSDictionary ToDictionary(byte[] data)
        {
            NSDictionary dict = new NSDictionary();
            List<string> values = ToStrings(data);
            for (int i = 0; i + 1 < values.Count; i += 2)
            {
                long number;
                if (NumericKeys.Contains(values[i]) && long.TryParse(values[i + 1], out number))
                {
                    dict[values[i]] = number;
                }
                else
                {
                    dict[values[i]] = values[i + 1];
                }
            }
            return dict;
        }
    }
}
