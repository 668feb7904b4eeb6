/*
 * Filter targets use distinct bits 0x1, 0x2 and 0x4, so they can be OR-combined; None is 0.
 */
namespace ZALRELIN.Device.IOS.iTunesBackup
{
	internal enum FilterType
	{
		None = 0x0,
		Domain = 0x1,
		RelativePath = 0x2,
		FileID = 0x4,
	}
}
