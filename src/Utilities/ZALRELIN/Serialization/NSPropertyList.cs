using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using PL = Claunia.PropertyList;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// A property list with a plain .NET root (NSDictionary, NSArray, string, number, bool, byte[], DateTime...).
    /// XML and binary plists are read and written by plist-cil.
    /// </summary>
    public class NSPropertyList
    {
        private const string UIDKey = "CF$UID";

        private readonly object root;

        public NSPropertyList()
        {
        }

        public NSPropertyList(object root)
        {
            this.root = root;
        }

        /// <summary>
        /// Reads an XML or binary plist file.
        /// </summary>
        public static NSPropertyList FromFile(string fileName)
        {
            return Parse(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// Reads an XML or binary plist from the stream's current position to its end.
        /// </summary>
        public static NSPropertyList FromStream(Stream stream)
        {
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return Parse(buffer.ToArray());
            }
        }

        public NSDictionary ContentDict
        {
            get
            {
                return this.root as NSDictionary;
            }
        }

        public NSArray ContentArray
        {
            get
            {
                return this.root as NSArray;
            }
        }

        public NSDataType ContectType
        {
            get
            {
                object value = this.root;
                if (value == null)
                {
                    return NSDataType.None;
                }
                if (value is NSDictionary)
                {
                    return NSDataType.Dictionary;
                }
                if (value is NSArray)
                {
                    return NSDataType.Array;
                }
                if (value is string)
                {
                    return NSDataType.String;
                }
                if (value is bool)
                {
                    return NSDataType.Boolean;
                }
                if (value is double || value is float || value is decimal)
                {
                    return NSDataType.Real;
                }
                if (value is byte[] || value is NSMutableData)
                {
                    return NSDataType.Data;
                }
                if (value is DateTime || value is NSDate)
                {
                    return NSDataType.Date;
                }
                if (value is NSUID)
                {
                    return NSDataType.UID;
                }
                if (value is IConvertible)
                {
                    return NSDataType.Integer;
                }
                return NSDataType.None;
            }
        }

        public byte[] GetBytes(NSPropertyListFormat format)
        {
            if (this.root == null)
            {
                throw new InvalidOperationException("The property list has no content.");
            }
            PL.NSObject native = ToNative(this.root, format);
            if (format == NSPropertyListFormat.Binary)
            {
                return PL.BinaryPropertyListWriter.WriteToArray(native);
            }
            return new UTF8Encoding(false).GetBytes(native.ToXmlPropertyList());
        }

        /// <summary>
        /// The binary plist bytes.
        /// </summary>
        public byte[] ToPlist()
        {
            return this.GetBytes(NSPropertyListFormat.Binary);
        }

        private static NSPropertyList Parse(byte[] data)
        {
            return new NSPropertyList(FromNative(PL.PropertyListParser.Parse(data)));
        }

        internal static object FromNative(PL.NSObject value)
        {
            if (value == null)
            {
                return null;
            }
            PL.NSDictionary dict = value as PL.NSDictionary;
            if (dict != null)
            {
                PL.NSNumber uid;
                if (dict.Count == 1 && dict.ContainsKey(UIDKey) && (uid = dict[UIDKey] as PL.NSNumber) != null && uid.isInteger())
                {
                    return new NSUID(uid.ToInt());
                }
                NSDictionary result = new NSDictionary();
                foreach (var item in dict)
                {
                    result[item.Key] = FromNative(item.Value);
                }
                return result;
            }
            PL.NSArray array = value as PL.NSArray;
            if (array != null)
            {
                NSArray result = new NSArray();
                foreach (PL.NSObject item in array)
                {
                    result.Add(FromNative(item));
                }
                return result;
            }
            PL.NSSet set = value as PL.NSSet;
            if (set != null)
            {
                NSArray result = new NSArray();
                foreach (PL.NSObject item in set)
                {
                    result.Add(FromNative(item));
                }
                return result;
            }
            PL.NSNumber number = value as PL.NSNumber;
            if (number != null)
            {
                if (number.isBoolean())
                {
                    return number.ToBool();
                }
                if (number.isInteger())
                {
                    return number.ToLong();
                }
                return number.ToDouble();
            }
            PL.NSString text = value as PL.NSString;
            if (text != null)
            {
                return text.Content;
            }
            PL.NSData data = value as PL.NSData;
            if (data != null)
            {
                return data.Bytes;
            }
            PL.NSDate date = value as PL.NSDate;
            if (date != null)
            {
                return date.Date.ToUniversalTime();
            }
            PL.UID reference = value as PL.UID;
            if (reference != null)
            {
                return new NSUID((int)reference.ToUInt64());
            }
            return value.ToObject();
        }

        internal static PL.NSObject ToNative(object value, NSPropertyListFormat format)
        {
            switch (value)
            {
                case null:
                    throw new ArgumentNullException(nameof(value));
                case PL.NSObject native:
                    return native;
                case string text:
                    return new PL.NSString(text);
                case bool flag:
                    return new PL.NSNumber(flag);
                case byte[] data:
                    return new PL.NSData(data);
                case NSMutableData mutableData:
                    return new PL.NSData(mutableData.Value ?? new byte[0]);
                case DateTime time:
                    return new PL.NSDate(time.ToUniversalTime());
                case NSDate date:
                    return new PL.NSDate(date.Date);
                case NSUID uid:
                    return ToNativeUID(uid, format);
                case float:
                case double:
                case decimal:
                    return new PL.NSNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                case ulong big:
                    return new PL.NSNumber(unchecked((long)big));
                case Enum:
                    return new PL.NSNumber(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case byte:
                case sbyte:
                case short:
                case ushort:
                case int:
                case uint:
                case long:
                    return new PL.NSNumber(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                case IDictionary dictionary:
                    PL.NSDictionary dict = new PL.NSDictionary();
                    foreach (DictionaryEntry item in dictionary)
                    {
                        if (item.Value != null)
                        {
                            dict.Add(Convert.ToString(item.Key, CultureInfo.InvariantCulture), ToNative(item.Value, format));
                        }
                    }
                    return dict;
                case IEnumerable items:
                    PL.NSArray array = new PL.NSArray(0);
                    foreach (object item in items)
                    {
                        if (item != null)
                        {
                            array.Add(ToNative(item, format));
                        }
                    }
                    return array;
                default:
                    throw new ArgumentException("A " + value.GetType().FullName + " cannot be written to a property list.");
            }
        }

        private static PL.NSObject ToNativeUID(NSUID uid, NSPropertyListFormat format)
        {
            if (format == NSPropertyListFormat.Xml)
            {
                // XML plists spell a UID as a CF$UID dictionary.
                PL.NSDictionary dict = new PL.NSDictionary();
                dict.Add(UIDKey, new PL.NSNumber(uid.Value));
                return dict;
            }
            int value = uid.Value;
            if (value >= 0 && value <= byte.MaxValue)
            {
                return new PL.UID((byte)value);
            }
            if (value >= 0 && value <= ushort.MaxValue)
            {
                return new PL.UID((ushort)value);
            }
            return new PL.UID((uint)value);
        }

        internal static void Describe(object value, StringBuilder text)
        {
            switch (value)
            {
                case null:
                    text.Append("null");
                    break;
                case string s:
                    text.Append(s);
                    break;
                case bool flag:
                    text.Append(flag ? "true" : "false");
                    break;
                case byte[] data:
                    if (data.Length <= 32)
                    {
                        text.Append('<').Append(Convert.ToHexString(data).ToLowerInvariant()).Append('>');
                    }
                    else
                    {
                        text.Append("<").Append(data.Length).Append(" bytes>");
                    }
                    break;
                case DateTime time:
                    text.Append(time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                    break;
                case NSDictionary dict:
                    text.Append("{ ");
                    foreach (var item in dict)
                    {
                        text.Append(item.Key).Append(" = ");
                        Describe(item.Value, text);
                        text.Append("; ");
                    }
                    text.Append('}');
                    break;
                case NSArray array:
                    text.Append("( ");
                    for (int i = 0; i < array.Count; i++)
                    {
                        if (i > 0)
                        {
                            text.Append(", ");
                        }
                        Describe(array[i], text);
                    }
                    text.Append(" )");
                    break;
                case IFormattable formattable:
                    text.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                    break;
                default:
                    text.Append(value);
                    break;
            }
        }
    }
}
