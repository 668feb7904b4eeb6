using System;
using System.Buffers.Binary;

namespace ZALRELIN.Common
{
    /// <summary>
    /// Big-endian conversions.
    /// </summary>
    public static class BEBitConverter
    {
        public static ushort ToUInt16(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(new ReadOnlySpan<byte>(data, offset, 2));
        }

        public static int ToInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, offset, 4));
        }

        public static uint ToUInt32(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(new ReadOnlySpan<byte>(data, offset, 4));
        }

        public static long ToInt64(byte[] data, int offset)
        {
            return BinaryPrimitives.ReadInt64BigEndian(new ReadOnlySpan<byte>(data, offset, 8));
        }

        public static byte[] GetBytes(ushort value)
        {
            byte[] data = new byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(int value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(uint value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(ulong value)
        {
            byte[] data = new byte[8];
            BinaryPrimitives.WriteUInt64BigEndian(data, value);
            return data;
        }

        /// <summary>
        /// Writes the low <paramref name="count"/> bytes of the value big-endian into buffer[offset..offset+count).
        /// </summary>
        public static void GetBytes(int value, byte[] buffer, int offset, int count)
        {
            if (count < 0 || count > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            for (int i = 0; i < count; i++)
            {
                buffer[offset + i] = (byte)(value >> (8 * (count - 1 - i)));
            }
        }
    }
}
