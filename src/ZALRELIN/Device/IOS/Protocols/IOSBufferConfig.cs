/*
 * Constant buffer sizes in bytes: reads use 512 KiB, writes 1 MiB, capped at 2 MiB.
 */
namespace ZALRELIN.Device.IOS.Protocols
{
	internal static class IOSBufferConfig
	{
		public const int DefaultReadBufferSize = 1024 * 512;

		public const int DefaultWriteBufferSize = 1024 * 1024;

		public const int BufferInterval =  20;
 
		public const int MaxWriteBufferSize = 1024 * 1024 * 2;
	}

}
