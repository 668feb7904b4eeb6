namespace ZALRELIN.Device.IOS.Protocols
{
    using System;

    [Flags]
    public enum AFCFileType
    {
        Unknown = 0,
        File = 1,
        Directory = 2,
        Link = 4,
        BlockDevice = 8,
        CharDevice = 16,
        FIFO = 32,
        Socket = 64,
        FileMask = 128,
        All = 255,
    }
}
