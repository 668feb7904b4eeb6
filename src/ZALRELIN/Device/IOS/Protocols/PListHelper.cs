namespace ZALRELIN.Device.IOS.Protocols
{
    using System.IO;
    using ZALRELIN.Serialization;

    internal static class PListHelper
    {
        /// <summary>
        ///     The binary plist bytes of an NSPropertyList or of a plist root (NSDictionary, NSArray, ...).
        /// </summary>
        public static byte[] ToPlist(object plist)
        {
            NSPropertyList list = plist as NSPropertyList ?? new NSPropertyList(plist);
            return list.GetBytes(NSPropertyListFormat.Binary);
        }

        /// <summary>
        ///     Writes the dictionary to the stream as an XML plist.
        /// </summary>
        public static void SavePlistFile(NSDictionary dict, Stream stream)
        {
            byte[] data = new NSPropertyList(dict).GetBytes(NSPropertyListFormat.Xml);
            stream.Write(data, 0, data.Length);
        }

        /// <summary>
        ///     Writes the dictionary to the file as an XML plist.
        /// </summary>
        public static void SavePlistFile(NSDictionary dict, string fileName)
        {
            dict.Save(fileName, NSPropertyListFormat.Xml);
        }
    }
}
