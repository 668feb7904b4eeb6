using System.Buffers.Binary;
using System.Text;

namespace System.IO
{
    /// <summary>
    /// A BinaryReader whose 16-bit lengths (the .mbdb string lengths) are big-endian.
    /// </summary>
    public class BEBinaryReader : BinaryReader
    {
        public BEBinaryReader(Stream input, Encoding encoding)
            : base(input, encoding)
        {
        }

        public override ushort ReadUInt16()
        {
            byte[] data = this.ReadBytes(2);
            if (data.Length != 2)
            {
                throw new EndOfStreamException();
            }
            return BinaryPrimitives.ReadUInt16BigEndian(data);
        }
    }
}
