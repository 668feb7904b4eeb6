using System.Buffers.Binary;

namespace ZALRELIN.Common
{
    /// <summary>
    /// Little-endian conversions.
    /// </summary>
    public static class LEBitConverter
    {
        public static byte[] GetBytes(short value)
        {
            byte[] data = new byte[2];
            BinaryPrimitives.WriteInt16LittleEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(ushort value)
        {
            byte[] data = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(int value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(data, value);
            return data;
        }

        public static byte[] GetBytes(uint value)
        {
            byte[] data = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(data, value);
            return data;
        }
    }
}
