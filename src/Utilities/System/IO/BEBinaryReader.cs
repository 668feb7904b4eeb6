using System.Buffers.Binary;
using System.Text;

namespace System.IO
{
    /// <summary>
    /// A BinaryReader whose multi-byte numbers are big-endian.
    /// </summary>
    public class BEBinaryReader : BinaryReader
    {
        public BEBinaryReader(Stream input, Encoding encoding)
            : base(input, encoding)
        {
        }

        public override short ReadInt16()
        {
            return BinaryPrimitives.ReadInt16BigEndian(this.ReadExactly(2));
        }

        public override ushort ReadUInt16()
        {
            return BinaryPrimitives.ReadUInt16BigEndian(this.ReadExactly(2));
        }

        public override int ReadInt32()
        {
            return BinaryPrimitives.ReadInt32BigEndian(this.ReadExactly(4));
        }

        public override uint ReadUInt32()
        {
            return BinaryPrimitives.ReadUInt32BigEndian(this.ReadExactly(4));
        }

        public override long ReadInt64()
        {
            return BinaryPrimitives.ReadInt64BigEndian(this.ReadExactly(8));
        }

        public override ulong ReadUInt64()
        {
            return BinaryPrimitives.ReadUInt64BigEndian(this.ReadExactly(8));
        }

        private byte[] ReadExactly(int count)
        {
            byte[] data = this.ReadBytes(count);
            if (data.Length != count)
            {
                throw new EndOfStreamException();
            }
            return data;
        }
    }
}
