using System.Runtime.InteropServices;
using System.Text;

namespace System
{
    public static class ByteArrayHelper
    {
        public static string ToHexString(this byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            return ToHexString(data, 0, data.Length, false);
        }

        public static string ToHexString(this byte[] data, int offset, int count, bool withSpaces)
        {
            if (data == null)
            {
                return string.Empty;
            }
            if (offset < 0 || count < 0 || offset + count > data.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            StringBuilder builder = new StringBuilder(count * (withSpaces ? 3 : 2));
            for (int i = offset; i < offset + count; i++)
            {
                if (withSpaces && i > offset)
                {
                    builder.Append(' ');
                }
                builder.Append(data[i].ToString("x2"));
            }
            return builder.ToString();
        }

        public static object ToStructure(byte[] data, int offset, Type structureType)
        {
            int size = Marshal.SizeOf(structureType);
            if (data == null || offset < 0 || offset + size > data.Length)
            {
                throw new ArgumentException("Not enough data for " + structureType.Name, nameof(data));
            }
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject() + offset, structureType);
            }
            finally
            {
                handle.Free();
            }
        }

        public static byte[] FromHex(string hex)
        {
            if (hex == null)
            {
                throw new ArgumentNullException(nameof(hex));
            }
            string digits = hex.Replace(" ", string.Empty).Replace("-", string.Empty);
            return Convert.FromHexString(digits);
        }
    }
}
