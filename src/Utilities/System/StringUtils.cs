using System.IO;

namespace System
{
    public static class StringUtils
    {
        /// <summary>
        /// Bytes of a hex string; null for a null or empty string.
        /// </summary>
        public static byte[] ToBinHex(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return null;
            }
            return ByteArrayHelper.FromHex(hex);
        }

        public static string DeQuoted(string value, char open, char close)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string text = value.Trim();
            if (text.Length >= 2 && text[0] == open && text[text.Length - 1] == close)
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }

        public static string RemoveStart(this string value, string prefix)
        {
            if (value != null && !string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, StringComparison.Ordinal))
            {
                return value.Substring(prefix.Length);
            }
            return value;
        }

        public static string GetExtensionWithoutDot(this string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            string extension = Path.GetExtension(fileName);
            return string.IsNullOrEmpty(extension) ? string.Empty : extension.Substring(1);
        }

        public static string SafeToLower(this string value)
        {
            return value == null ? null : value.ToLowerInvariant();
        }
    }
}
