using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Reads whether the device encrypts its backups (lockdown domain com.apple.mobile.backup, key WillEncrypt), changing nothing.
    /// The task succeeds when encryption is on; it fails with ErrorCode 0 when it is off, and with the lockdown error when the value
    /// could not be read.
    /// </summary>
    internal class BackupCheckLoadTask : AsyncTask
    {
        private const string BackupDomain = "com.apple.mobile.backup";
        private const string WillEncryptKey = "WillEncrypt";

        private readonly AMDevice device;

        public BackupCheckLoadTask(AMDevice device, SyncCompletedHandler completed, object userState)
            : base(completed, userState)
        {
            this.device = device;
        }

        protected override bool OnWork(object workUserState)
        {
            LockdownErrorCode code;
            object value = null;
            using (Session session = this.device.NewSession)
            {
                code = session.Client.StartSession();
                if (code == LockdownErrorCode.Success)
                {
                    code = session.Client.GetValue(BackupDomain, WillEncryptKey, out value);
                    session.Client.StopSession();
                }
            }

            if (code != LockdownErrorCode.Success && code != LockdownErrorCode.MissingValue)
            {
                this.ErrorCode = unchecked((int)code);
                this.ErrorText = "Read " + BackupDomain + " " + WillEncryptKey + " failed: " + code;
                Loger.WriteLine(this.ErrorText, LogLevel.Error);
                return false;
            }

            bool willEncrypt = value is bool && (bool)value;
            this.ErrorCode = 0;
            Loger.WriteLine(string.Format("{0}: backup encryption is {1}", this.device.UDID, willEncrypt ? "on" : "off"), LogLevel.Info);
            return willEncrypt;
        }
    }
}
