using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// Writes objects as an NSKeyedArchiver archive ($archiver, $objects, $top, $version).
    /// </summary>
    public class NSKeyedArchiver
    {
        private const string NullObject = "$null";

        private readonly NSArray objects = new NSArray();
        private readonly NSDictionary top = new NSDictionary();
        private readonly Dictionary<string, NSUID> classes = new Dictionary<string, NSUID>();

        public NSKeyedArchiver()
        {
            this.objects.Add(NullObject);
        }

        /// <summary>
        /// Archives the value under a top-level key (MBFileRecord uses "root").
        /// </summary>
        public void EncodeObject(object value, string key)
        {
            this.top[key] = this.Reference(value);
        }

        public byte[] GetBytes(NSPropertyListFormat format)
        {
            NSDictionary archive = new NSDictionary();
            archive.Add("$archiver", "NSKeyedArchiver");
            archive.Add("$objects", this.objects);
            archive.Add("$top", this.top);
            archive.Add("$version", 100000);
            return archive.GetBytes(format);
        }

        private NSUID Reference(object value)
        {
            if (value == null)
            {
                return new NSUID(0);
            }
            NSUID uid = new NSUID(this.objects.Count);
            INSCoderable coderable = value as INSCoderable;
            NSMutableData mutableData = value as NSMutableData;
            if (coderable != null)
            {
                NSDictionary fields = new NSDictionary();
                this.objects.Add(fields);
                coderable.EncodeWithCoder(new Coder(this, fields));
                fields["$class"] = this.ClassReference(coderable.ClassName, "NSObject");
            }
            else if (mutableData != null)
            {
                NSDictionary fields = new NSDictionary();
                this.objects.Add(fields);
                fields["NS.data"] = mutableData.Value ?? new byte[0];
                fields["$class"] = this.ClassReference("NSMutableData", "NSData", "NSObject");
            }
            else
            {
                this.objects.Add(value);
            }
            return uid;
        }

        private NSUID ClassReference(params string[] hierarchy)
        {
            NSUID uid;
            if (!this.classes.TryGetValue(hierarchy[0], out uid))
            {
                NSArray names = new NSArray();
                names.AddRange(hierarchy);
                NSDictionary classInfo = new NSDictionary();
                classInfo.Add("$classes", names);
                classInfo.Add("$classname", hierarchy[0]);
                uid = new NSUID(this.objects.Count);
                this.objects.Add(classInfo);
                this.classes[hierarchy[0]] = uid;
            }
            return uid;
        }

        /// <summary>
        /// The INSCoder of one archived object: encodes into (or decodes from) its field dictionary.
        /// </summary>
        internal sealed class Coder : INSCoder
        {
            private readonly NSKeyedArchiver archiver;
            private readonly NSArray objects;
            private readonly NSDictionary fields;

            internal Coder(NSKeyedArchiver archiver, NSDictionary fields)
            {
                this.archiver = archiver;
                this.objects = archiver.objects;
                this.fields = fields;
            }

            internal Coder(NSArray objects, NSDictionary fields)
            {
                this.objects = objects;
                this.fields = fields;
            }

            public void EncodeInt64(long value, string key)
            {
                this.fields[key] = value;
            }

            public void EncodeInt(int value, string key)
            {
                this.fields[key] = value;
            }

            public void EncodeString(string value, string key)
            {
                this.fields[key] = this.Archiver.Reference(value);
            }

            public void EncodeBytes(byte[] value, string key)
            {
                this.fields[key] = this.Archiver.Reference(value);
            }

            public void EncodeObject(object value, string key)
            {
                this.fields[key] = this.Archiver.Reference(value);
            }

            public long DecodeInt64(string key, long defaultValue)
            {
                object value = this.Resolve(key);
                if (value is IConvertible && !(value is string))
                {
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
                return defaultValue;
            }

            public int DecodeInt(string key, int defaultValue)
            {
                object value = this.Resolve(key);
                if (value is IConvertible && !(value is string))
                {
                    return unchecked((int)Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                return defaultValue;
            }

            public string DecodeString(string key)
            {
                object value = this.Resolve(key);
                NSDictionary dict = value as NSDictionary;
                if (dict != null)
                {
                    value = this.Dereference(dict.TryGetValue("NS.string", out object text) ? text : null);
                }
                return value as string;
            }

            public byte[] DecodeBytes(string key, byte[] defaultValue)
            {
                return BytesOf(this.Resolve(key)) ?? defaultValue;
            }

            public T DecodeObject<T>(string key)
            {
                object value = this.Resolve(key);
                if (value == null)
                {
                    return default(T);
                }
                if (typeof(T) == typeof(NSMutableData))
                {
                    byte[] data = BytesOf(value);
                    return data == null ? default(T) : (T)(object)new NSMutableData(data);
                }
                NSDictionary dict = value as NSDictionary;
                if (dict != null && typeof(INSCoderable).IsAssignableFrom(typeof(T)))
                {
                    T result = (T)Activator.CreateInstance(typeof(T));
                    ((INSCoderable)result).InitWithCoder(new Coder(this.objects, dict));
                    return result;
                }
                if (value is T)
                {
                    return (T)value;
                }
                return default(T);
            }

            private NSKeyedArchiver Archiver
            {
                get
                {
                    if (this.archiver == null)
                    {
                        throw new InvalidOperationException("This coder decodes an archive; it cannot encode.");
                    }
                    return this.archiver;
                }
            }

            private object Resolve(string key)
            {
                object value;
                if (!this.fields.TryGetValue(key, out value))
                {
                    return null;
                }
                return this.Dereference(value);
            }

            private object Dereference(object value)
            {
                NSUID uid = value as NSUID;
                if (uid == null)
                {
                    return value;
                }
                if (uid.Value <= 0 || uid.Value >= this.objects.Count)
                {
                    return null;
                }
                object target = this.objects[uid.Value];
                return NullObject.Equals(target) ? null : target;
            }

            private byte[] BytesOf(object value)
            {
                NSDictionary dict = value as NSDictionary;
                if (dict != null)
                {
                    value = this.Dereference(dict.TryGetValue("NS.data", out object data) ? data : null);
                }
                NSMutableData mutableData = value as NSMutableData;
                if (mutableData != null)
                {
                    return mutableData.Value;
                }
                return value as byte[];
            }
        }
    }
}
