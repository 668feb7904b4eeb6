using System.Buffers.Binary;

namespace System.IO
{
    /// <summary>
    /// A BinaryWriter whose multi-byte numbers are written big-endian.
    /// </summary>
    public class BEBinaryWriter : BinaryWriter
    {
        public BEBinaryWriter(Stream output)
            : base(output)
        {
        }

        public override void Write(short value)
        {
            Span<byte> buffer = stackalloc byte[2];
            BinaryPrimitives.WriteInt16BigEndian(buffer, value);
            this.Write(buffer);
        }

        public override void Write(ushort value)
        {
            Span<byte> buffer = stackalloc byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
            this.Write(buffer);
        }

        public override void Write(int value)
        {
            Span<byte> buffer = stackalloc byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buffer, value);
            this.Write(buffer);
        }

        public override void Write(uint value)
        {
            Span<byte> buffer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            this.Write(buffer);
        }

        public override void Write(long value)
        {
            Span<byte> buffer = stackalloc byte[8];
            BinaryPrimitives.WriteInt64BigEndian(buffer, value);
            this.Write(buffer);
        }

        public override void Write(ulong value)
        {
            Span<byte> buffer = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
            this.Write(buffer);
        }
    }
}
