namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Turns backup encryption off: a ChangePassword request with no new password.
    /// </summary>
    public class BackupClearPasswordTask : BackupPasswordTask
    {
        public BackupClearPasswordTask(AMDevice device, SyncCompletedHandler completed, object userState)
            : base(device, null, null, completed, userState)
        {
            base.Name = "ClearBackupPassword";
        }
    }
}
