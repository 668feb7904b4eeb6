/*
 * Backs up everything: both constructors add ForceFullBackup to the options, and the two check
 * overrides accept every transferred file and every manifest record.
 */
using ZALRELIN.Device.IOS.FileProtocol;
using ZALRELIN.Tasks;
using ZALRELIN.VirtualFS;

namespace ZALRELIN.Device.IOS.Protocols
{
	public class FullBackupTask : BackupTask
	{
        public FullBackupTask(AMDevice device, IMutableDirectoryInfo storage, AppleBackupOptions options, SyncCompletedHandler completed, object userState)
			: base(device, storage, options | AppleBackupOptions.ForceFullBackup, completed, userState)
		{
        }

        /// <summary>
        /// Wraps the path in a MutableDirectoryInfo and delegates to the first constructor.
        /// </summary>
        public FullBackupTask(AMDevice device, string path, AppleBackupOptions options, SyncCompletedHandler completed, object userState)
            : this(device, new MutableDirectoryInfo(path), options | AppleBackupOptions.ForceFullBackup, completed, userState)
        {
        }

		protected override void OnCheckBackupFile(BackupFileEventArgs e)
		{
			e.UseFile = true;
		}

		protected override bool OnCheckIncBackupFile(MBFileRecord fileRecord)
		{
			return true;
		}
	}
}
