using System;

namespace ZALRELIN
{
    [Flags]
    public enum SearchContentOptions
    {
        /// <summary>List the directories of a folder as well as its files.</summary>
        AllDirectories = 1,

        /// <summary>Show items under the device's name rather than the stored one (no effect on local disk).</summary>
        ReplaceDeviceName = 2,
    }
}
