// Stands in for usbmuxd and an iPhone: the framing shared by lockdownd and the device services
// (4-byte big-endian length + XML or binary plist, raw reads) and small plist accessors.
using System;
using System.IO;
using Claunia.PropertyList;

namespace FakeIPhone
{
    internal static class Wire
    {
        public static byte[] ReadExact(Stream stream, long count)
        {
            byte[] data = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = stream.Read(data, done, (int)count - done);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += n;
            }
            return data;
        }

        public static int ReadInt32BE(Stream stream)
        {
            byte[] b = ReadExact(stream, 4);
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        public static byte[] Int32BE(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static NSObject ReadPlist(Stream stream)
        {
            int length = ReadInt32BE(stream);
            return PropertyListParser.Parse(ReadExact(stream, length));
        }

        public static void WritePlist(Stream stream, NSObject plist, bool binary)
        {
            byte[] data = binary ? BinaryPropertyListWriter.WriteToArray(plist)
                : System.Text.Encoding.UTF8.GetBytes(plist.ToXmlPropertyList());
            byte[] packet = new byte[data.Length + 4];
            Int32BE(data.Length).CopyTo(packet, 0);
            data.CopyTo(packet, 4);
            stream.Write(packet, 0, packet.Length);
            stream.Flush();
        }

        public static void SaveXml(NSObject plist, string path)
        {
            File.WriteAllText(path, plist.ToXmlPropertyList());
        }

        public static string Str(NSDictionary dict, string key)
        {
            NSObject value;
            return dict != null && dict.TryGetValue(key, out value) && value is NSString ? ((NSString)value).Content : null;
        }

        public static bool Bool(NSDictionary dict, string key)
        {
            NSObject value;
            return dict != null && dict.TryGetValue(key, out value) && value is NSNumber && ((NSNumber)value).ToBool();
        }

        public static long Long(NSDictionary dict, string key)
        {
            NSObject value;
            return dict != null && dict.TryGetValue(key, out value) && value is NSNumber ? ((NSNumber)value).ToLong() : 0;
        }

        public static byte[] Data(NSDictionary dict, string key)
        {
            NSObject value;
            return dict != null && dict.TryGetValue(key, out value) && value is NSData ? ((NSData)value).Bytes : null;
        }

        public static NSDictionary Dict(params object[] pairs)
        {
            NSDictionary dict = new NSDictionary();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                if (pairs[i + 1] != null)
                {
                    dict.Add((string)pairs[i], NSObject.Wrap(pairs[i + 1]));
                }
            }
            return dict;
        }

        public static NSArray Array(params object[] items)
        {
            NSArray array = new NSArray();
            foreach (object item in items)
            {
                array.Add(NSObject.Wrap(item));
            }
            return array;
        }
    }

    // Hands SslStream one TLS record at a time, so it never swallows the plain bytes that
    // follow a session's close_notify on the same socket.
    internal sealed class TlsRecordStream : Stream
    {
        private readonly Stream inner;
        private byte[] head = new byte[5];
        private int headPos = 5;
        private int left;

        public TlsRecordStream(Stream inner)
        {
            this.inner = inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (this.headPos == 5 && this.left == 0)
            {
                this.head = Wire.ReadExact(this.inner, 5);
                this.headPos = 0;
                this.left = (this.head[3] << 8) | this.head[4];
            }
            if (this.headPos < 5)
            {
                int n = Math.Min(count, 5 - this.headPos);
                Buffer.BlockCopy(this.head, this.headPos, buffer, offset, n);
                this.headPos += n;
                return n;
            }
            int read = this.inner.Read(buffer, offset, Math.Min(count, this.left));
            this.left -= read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count) { this.inner.Write(buffer, offset, count); }
        public override void Flush() { this.inner.Flush(); }
        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
