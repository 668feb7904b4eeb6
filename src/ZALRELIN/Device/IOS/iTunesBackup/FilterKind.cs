/*
 * Two filter kinds: Add is 0, the default, and Del is 1.
 */
namespace ZALRELIN.Device.IOS.iTunesBackup
{
	internal enum FilterKind
	{
		Add = 0x0,
		Del = 0x1,
	}
}
