/*
 * Maps mbdb record types to FileSystemType; any value other than File, Folder or Symlink maps to
 * Unknown.
 */
using System.IO;

namespace ZALRELIN.Device.IOS.Protocols
{
	public static class MbdbFileTypeHelper
	{
		public static FileSystemType ToFileType(this MbdbFileType This)
		{
			switch (This)
			{
				case MbdbFileType.File: return FileSystemType.File;
				case MbdbFileType.Folder: return FileSystemType.Directory;
				case MbdbFileType.Symlink: return FileSystemType.Symlink;
				default: return FileSystemType.Unknown;
			}
		}
	}
}
