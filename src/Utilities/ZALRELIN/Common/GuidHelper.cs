using System;

namespace ZALRELIN.Common
{
    public static class GuidHelper
    {
        /// <summary>
        /// Upper-case UUID text, e.g. "0A1B2C3D-...".
        /// </summary>
        public static string ToUUIDString(Guid guid)
        {
            return guid.ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// The 16 bytes of the UUID in RFC 4122 (network) order.
        /// </summary>
        public static byte[] GetBytes(this Guid guid)
        {
            return guid.ToByteArray(true);
        }
    }
}
