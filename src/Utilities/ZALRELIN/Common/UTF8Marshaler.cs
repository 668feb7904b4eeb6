using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZALRELIN.Common
{
    /// <summary>
    /// Custom marshaler that passes strings to native code as NUL-terminated UTF-8.
    /// </summary>
    public class UTF8Marshaler : ICustomMarshaler
    {
        private static readonly UTF8Marshaler instance = new UTF8Marshaler();

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return instance;
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            if (managedObj == null)
            {
                return IntPtr.Zero;
            }
            string text = managedObj as string;
            if (text == null)
            {
                throw new MarshalDirectiveException("UTF8Marshaler marshals strings only.");
            }
            int length = Encoding.UTF8.GetByteCount(text);
            IntPtr buffer = Marshal.AllocHGlobal(length + 1);
            unsafe
            {
                byte* bytes = (byte*)buffer;
                fixed (char* chars = text)
                {
                    Encoding.UTF8.GetBytes(chars, text.Length, bytes, length);
                }
                bytes[length] = 0;
            }
            return buffer;
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            return Marshal.PtrToStringUTF8(pNativeData);
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            if (pNativeData != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pNativeData);
            }
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}
