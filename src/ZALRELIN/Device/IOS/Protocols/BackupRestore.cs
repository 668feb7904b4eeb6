/*
 * Internal command flag bits and delegate shapes for a backup or restore job: a filter over each
 * hashed backup name and device path, and a progress callback.
 */
using D = System.Diagnostics.Debug;

namespace ZALRELIN.Device.IOS.Protocols
{
	/// <summary>
	/// Flags start at 1 &lt;&lt; 1, so bit 0 is unused and 0 means no flag.
	/// </summary>
	internal enum cmd_flags
	{
		CMD_FLAG_RESTORE_SYSTEM_FILES = 1 << 1,
		CMD_FLAG_RESTORE_NO_REBOOT = 1 << 2,
		CMD_FLAG_RESTORE_COPY_BACKUP = 1 << 3,
		CMD_FLAG_RESTORE_SETTINGS = 1 << 4,
		CMD_FLAG_RESTORE_REMOVE_ITEMS = 1 << 5,
		CMD_FLAG_ENCRYPTION_ENABLE = 1 << 6,
		CMD_FLAG_ENCRYPTION_DISABLE = 1 << 7,
		CMD_FLAG_ENCRYPTION_CHANGEPW = 1 << 8,
		CMD_FLAG_FORCE_FULL_BACKUP = 1 << 9,
		CMD_FLAG_CLOUD_ENABLE = 1 << 10,
		CMD_FLAG_CLOUD_DISABLE = 1 << 11,
		CMD_FLAG_RESTORE_SKIP_APPS = 1 << 12,
	};


	internal delegate bool filter( string backuphashname, string devpath );
	internal delegate void progress_backup_restore_cb(double progress);
}
