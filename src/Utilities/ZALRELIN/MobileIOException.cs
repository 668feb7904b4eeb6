using System.IO;

namespace ZALRELIN
{
    /// <summary>
    /// An I/O error on a device; the error code is the HResult.
    /// </summary>
    public class MobileIOException : IOException
    {
        public MobileIOException(string message, int errorCode)
            : base(message, errorCode)
        {
        }
    }
}
