using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A plist dictionary of plain .NET values. The TryGet methods take a key or a '/'-separated key path
    /// ("LookupResult/com.example.app"): a key that exists as written wins over a path.
    /// </summary>
    public class NSDictionary : Dictionary<string, object>
    {
        /// <summary>
        /// A new empty dictionary.
        /// </summary>
        public static NSDictionary Empty
        {
            get
            {
                return new NSDictionary();
            }
        }

        /// <summary>
        /// The value at the key path converted to T (numbers convert between numeric types,
        /// anything converts to string); defaultValue when it is missing or does not convert.
        /// </summary>
        public T TryGetValue<T>(string key, T defaultValue)
        {
            object value;
            T result;
            if (this.TryResolve(key, out value) && TryConvert(value, out result))
            {
                return result;
            }
            return defaultValue;
        }

        public string TryGetString(string key)
        {
            return this.TryGetValue<string>(key, null);
        }

        public string TryGetString(string key, string defaultValue)
        {
            return this.TryGetValue(key, defaultValue);
        }

        public NSDictionary TryGetDict(string keyPath, NSDictionary defaultValue)
        {
            object value;
            if (this.TryResolve(keyPath, out value) && value is NSDictionary)
            {
                return (NSDictionary)value;
            }
            return defaultValue;
        }

        public NSArray TryGetArray(string keyPath, NSArray defaultValue)
        {
            object value;
            if (this.TryResolve(keyPath, out value) && value is NSArray)
            {
                return (NSArray)value;
            }
            return defaultValue;
        }

        public byte[] GetBytes(NSPropertyListFormat format)
        {
            return new NSPropertyList(this).GetBytes(format);
        }

        /// <summary>
        /// The binary plist bytes.
        /// </summary>
        public byte[] ToPlist()
        {
            return this.GetBytes(NSPropertyListFormat.Binary);
        }

        public void Save(string fileName, NSPropertyListFormat format)
        {
            File.WriteAllBytes(fileName, this.GetBytes(format));
        }

        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            NSPropertyList.Describe(this, text);
            return text.ToString();
        }

        private bool TryResolve(string keyPath, out object value)
        {
            value = null;
            if (keyPath == null)
            {
                return false;
            }
            if (this.TryGetValue(keyPath, out value))
            {
                return true;
            }
            int index = keyPath.IndexOf('/');
            while (index >= 0)
            {
                object child;
                NSDictionary childDict;
                if (this.TryGetValue(keyPath.Substring(0, index), out child)
                    && (childDict = child as NSDictionary) != null
                    && childDict.TryResolve(keyPath.Substring(index + 1), out value))
                {
                    return true;
                }
                index = keyPath.IndexOf('/', index + 1);
            }
            value = null;
            return false;
        }

        private static bool TryConvert<T>(object value, out T result)
        {
            result = default(T);
            if (value is T)
            {
                result = (T)value;
                return true;
            }
            if (value == null)
            {
                return false;
            }
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                if (type == typeof(string))
                {
                    if (value is byte[] || value is NSDictionary || value is NSArray)
                    {
                        return false;
                    }
                    if (value is DateTime)
                    {
                        result = (T)(object)((DateTime)value).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                        return true;
                    }
                    result = (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
                    return true;
                }
                if (type.IsEnum && value is IConvertible && !(value is string))
                {
                    result = (T)Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    return true;
                }
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))
                {
                    result = (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            catch (OverflowException)
            {
            }
            return false;
        }
    }
}
