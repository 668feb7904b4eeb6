using System;

namespace ZALRELIN.Common
{
    /// <summary>
    /// Log levels and categories; a set of them says which messages Loger writes.
    /// </summary>
    [Flags]
    public enum LogLevel
    {
        Always = 0,
        Fatal = 1,
        Error = 2,
        ERROR = Error,
        Warning = 4,
        Info = 8,
        Information = Info,
        Debug = 16,
        Full = 32,
        Write = 64,
        DEVICE = 128,
        IOS_TOOLS_DEVICE_CONN = 256,
    }
}
