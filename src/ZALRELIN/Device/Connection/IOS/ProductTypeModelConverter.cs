using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN.Configuration;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.Connection.IOS
{
    /// <summary>
    /// Model names of iOS product types, and the recovery-mode hardware list.
    /// </summary>
    public static class ProductTypeModelConverter
    {
        // An array of dictionaries with ProductType, HardwareModel, BoardId and ChipID, in the application data folder.
        private const string RecoveryHardwareListFile = "RecoveryHardwareList.plist";

        private static readonly Dictionary<string, string> models = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "iPhone1,1", "iPhone" },
            { "iPhone1,2", "iPhone 3G" },
            { "iPhone2,1", "iPhone 3GS" },
            { "iPhone3,1", "iPhone 4" },
            { "iPhone3,2", "iPhone 4" },
            { "iPhone3,3", "iPhone 4" },
            { "iPhone4,1", "iPhone 4S" },
            { "iPhone5,1", "iPhone 5" },
            { "iPhone5,2", "iPhone 5" },
            { "iPhone5,3", "iPhone 5c" },
            { "iPhone5,4", "iPhone 5c" },
            { "iPhone6,1", "iPhone 5s" },
            { "iPhone6,2", "iPhone 5s" },
            { "iPhone7,1", "iPhone 6 Plus" },
            { "iPhone7,2", "iPhone 6" },
            { "iPhone8,1", "iPhone 6s" },
            { "iPhone8,2", "iPhone 6s Plus" },
            { "iPhone8,4", "iPhone SE" },
            { "iPhone9,1", "iPhone 7" },
            { "iPhone9,2", "iPhone 7 Plus" },
            { "iPhone9,3", "iPhone 7" },
            { "iPhone9,4", "iPhone 7 Plus" },
            { "iPhone10,1", "iPhone 8" },
            { "iPhone10,2", "iPhone 8 Plus" },
            { "iPhone10,3", "iPhone X" },
            { "iPhone10,4", "iPhone 8" },
            { "iPhone10,5", "iPhone 8 Plus" },
            { "iPhone10,6", "iPhone X" },
            { "iPhone11,2", "iPhone XS" },
            { "iPhone11,4", "iPhone XS Max" },
            { "iPhone11,6", "iPhone XS Max" },
            { "iPhone11,8", "iPhone XR" },
            { "iPhone12,1", "iPhone 11" },
            { "iPhone12,3", "iPhone 11 Pro" },
            { "iPhone12,5", "iPhone 11 Pro Max" },
            { "iPhone12,8", "iPhone SE (2nd generation)" },
            { "iPhone13,1", "iPhone 12 mini" },
            { "iPhone13,2", "iPhone 12" },
            { "iPhone13,3", "iPhone 12 Pro" },
            { "iPhone13,4", "iPhone 12 Pro Max" },
            { "iPhone14,2", "iPhone 13 Pro" },
            { "iPhone14,3", "iPhone 13 Pro Max" },
            { "iPhone14,4", "iPhone 13 mini" },
            { "iPhone14,5", "iPhone 13" },
            { "iPhone14,6", "iPhone SE (3rd generation)" },
            { "iPhone14,7", "iPhone 14" },
            { "iPhone14,8", "iPhone 14 Plus" },
            { "iPhone15,2", "iPhone 14 Pro" },
            { "iPhone15,3", "iPhone 14 Pro Max" },
            { "iPhone15,4", "iPhone 15" },
            { "iPhone15,5", "iPhone 15 Plus" },
            { "iPhone16,1", "iPhone 15 Pro" },
            { "iPhone16,2", "iPhone 15 Pro Max" },
            { "iPhone17,1", "iPhone 16 Pro" },
            { "iPhone17,2", "iPhone 16 Pro Max" },
            { "iPhone17,3", "iPhone 16" },
            { "iPhone17,4", "iPhone 16 Plus" },

            { "iPod1,1", "iPod touch" },
            { "iPod2,1", "iPod touch (2nd generation)" },
            { "iPod3,1", "iPod touch (3rd generation)" },
            { "iPod4,1", "iPod touch (4th generation)" },
            { "iPod5,1", "iPod touch (5th generation)" },
            { "iPod7,1", "iPod touch (6th generation)" },
            { "iPod9,1", "iPod touch (7th generation)" },

            { "iPad1,1", "iPad" },
            { "iPad2,1", "iPad 2" },
            { "iPad2,2", "iPad 2" },
            { "iPad2,3", "iPad 2" },
            { "iPad2,4", "iPad 2" },
            { "iPad2,5", "iPad mini" },
            { "iPad2,6", "iPad mini" },
            { "iPad2,7", "iPad mini" },
            { "iPad3,1", "iPad (3rd generation)" },
            { "iPad3,2", "iPad (3rd generation)" },
            { "iPad3,3", "iPad (3rd generation)" },
            { "iPad3,4", "iPad (4th generation)" },
            { "iPad3,5", "iPad (4th generation)" },
            { "iPad3,6", "iPad (4th generation)" },
            { "iPad4,1", "iPad Air" },
            { "iPad4,2", "iPad Air" },
            { "iPad4,3", "iPad Air" },
            { "iPad4,4", "iPad mini 2" },
            { "iPad4,5", "iPad mini 2" },
            { "iPad4,6", "iPad mini 2" },
            { "iPad4,7", "iPad mini 3" },
            { "iPad4,8", "iPad mini 3" },
            { "iPad4,9", "iPad mini 3" },
            { "iPad5,1", "iPad mini 4" },
            { "iPad5,2", "iPad mini 4" },
            { "iPad5,3", "iPad Air 2" },
            { "iPad5,4", "iPad Air 2" },
            { "iPad6,3", "iPad Pro (9.7-inch)" },
            { "iPad6,4", "iPad Pro (9.7-inch)" },
            { "iPad6,7", "iPad Pro (12.9-inch)" },
            { "iPad6,8", "iPad Pro (12.9-inch)" },
            { "iPad6,11", "iPad (5th generation)" },
            { "iPad6,12", "iPad (5th generation)" },
            { "iPad7,5", "iPad (6th generation)" },
            { "iPad7,6", "iPad (6th generation)" },
        };

        /// <summary>
        /// The model name of a product type; an unknown product type is its own name.
        /// </summary>
        public static string ModelFromProductType(string productType)
        {
            if (string.IsNullOrEmpty(productType))
            {
                return string.Empty;
            }

            string model;
            return models.TryGetValue(productType, out model) ? model : productType;
        }

        /// <summary>
        /// The recovery-mode hardware list from the application data folder; empty when there is none.
        /// </summary>
        public static NSArray GetRecoveryHardwareList()
        {
            string fileName = Path.Combine(BaseConfig.MyAppDataPath, RecoveryHardwareListFile);
            if (!File.Exists(fileName))
            {
                return new NSArray();
            }

            return NSPropertyList.FromFile(fileName).ContentArray;
        }
    }
}
