using System;

namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// The kinds of content a selective backup or restore can take.
    /// </summary>
    [Flags]
    public enum CustomContentTypes
    {
        None = 0,
        Contacts = 1 << 0,
        Messages = 1 << 1,
        CallLogs = 1 << 2,
        Calendar = 1 << 3,
        Reminders = 1 << 4,
        Notes = 1 << 5,
        BrowserMark = 1 << 6,
        BrowserHistory = 1 << 7,
        Cookies = 1 << 8,
        SafariCache = 1 << 9,
        Photos = 1 << 10,
        Recordings = 1 << 11,
        Voicemail = 1 << 12,
        Wallpaper = 1 << 13,
        Ringtones = 1 << 14,
        AlarmClock = 1 << 15,
        BlockedList = 1 << 16,
        Accounts = 1 << 17,
        Location = 1 << 18,
        MDMFile = 1 << 19,
        Keychains = 1 << 20,
        AppPhotos = 1 << 21,
        AppVideos = 1 << 22,
        AppDocuments = 1 << 23,
        WeChat = 1 << 24,
        WhatsApp = 1 << 25,
        WABusiness = 1 << 26,
        Line = 1 << 27,
        Kik = 1 << 28,
        Viber = 1 << 29,
        FacebookMessenger = 1 << 30,
        AllAppFiles = AppPhotos | AppVideos | AppDocuments
    }
}
