using System;

namespace ZALRELIN.VirtualFS
{
    [Flags]
    public enum MediaType
    {
        Unknown = 0,
        Image = 1,
        Video = 2,
        Music = 4,
        Document = 8,
        VideoCall = 16,
    }
}
