using System;

namespace ZALRELIN.Device
{
    /// <summary>
    /// The connection events a connection holds back while it works on the device.
    /// </summary>
    [Flags]
    public enum PreventingEvents
    {
        OffLine = 1,
        Unknown = 2,
        PasswordProtected = 4,
        AuthNeed = 8,
        ReplugNeed = 16,
        All = 31
    }
}
