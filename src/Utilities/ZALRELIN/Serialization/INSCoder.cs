namespace ZALRELIN.Serialization
{
    /// <summary>
    /// Keyed encoder/decoder handed to an INSCoderable by NSKeyedArchiver and NSKeyedUnarchiver.
    /// </summary>
    public interface INSCoder
    {
        void EncodeInt64(long value, string key);

        void EncodeInt(int value, string key);

        void EncodeString(string value, string key);

        void EncodeBytes(byte[] value, string key);

        void EncodeObject(object value, string key);

        long DecodeInt64(string key, long defaultValue);

        int DecodeInt(string key, int defaultValue);

        string DecodeString(string key);

        byte[] DecodeBytes(string key, byte[] defaultValue);

        T DecodeObject<T>(string key);
    }
}
