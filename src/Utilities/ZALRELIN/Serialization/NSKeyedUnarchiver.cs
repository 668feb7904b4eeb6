using System;
using System.IO;

namespace ZALRELIN.Serialization
{
    /// <summary>
    /// Reads an NSKeyedArchiver archive (XML or binary plist) and restores INSCoderable objects from it.
    /// </summary>
    public class NSKeyedUnarchiver
    {
        private readonly NSArray objects;
        private readonly NSDictionary top;

        public NSKeyedUnarchiver(byte[] data)
        {
            NSDictionary archive;
            using (MemoryStream stream = new MemoryStream(data))
            {
                archive = NSPropertyList.FromStream(stream).ContentDict;
            }
            this.objects = archive == null ? null : archive.TryGetArray("$objects", null);
            this.top = archive == null ? null : archive.TryGetDict("$top", null);
            if (this.objects == null || this.top == null)
            {
                throw new FormatException("Not a keyed archive.");
            }
        }

        /// <summary>
        /// The object archived under a top-level key ("root"), or default(T) when there is none.
        /// An INSCoderable T is created with its parameterless constructor and filled by InitWithCoder.
        /// </summary>
        public T DecodeObject<T>(string key)
        {
            return new NSKeyedArchiver.Coder(this.objects, this.top).DecodeObject<T>(key);
        }
    }
}
