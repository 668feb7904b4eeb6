/*
 * Backup file match modes; None is 0, so it is the default value.
 */
namespace ZALRELIN.Device.IOS.Protocols
{
	public enum BackupFileMatchType
	{
		None = 0,
		Exact,
		Fuzzy
	}

}
