using System.Linq;
using D = System.Diagnostics.Debug;
using System.Runtime.InteropServices;

namespace ZALRELIN.Device.IOS.Protocols
{
	/// <summary>
	/// Wire values count up from RESULT = 1, giving CONNECT 2 through PLIST 8. Reordering members
	/// changes the message type that is sent.
	/// </summary>
	internal enum usbmuxd_msgtype
	{
		RESULT = 1,
		CONNECT,
		LISTEN,
		DEVICE_ADD,
		DEVICE_REMOVE,
		Paired,
		UnPaired,
		PLIST
	}

	/// <summary>
	/// Pack = 1 with four 4-byte fields makes the header exactly 16 bytes. The enum field marshals
	/// as its int.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct usbmuxd_header
	{
		public int length;            // length of message, including header
		public int version;           // protocol version
		public usbmuxd_msgtype message;          // message type
		public int tag;               // responses have the same tag as requests
	}

	/// <summary>
	/// 4 + 2 + 2 = 8 bytes. On a little-endian host, port must hold the byte-swapped value.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct usbmuxd_connect_request
	{
		public int device_id;         // device ID from device add message
		public ushort port;             // TCP port in network byte order
		public short reserved; // set to zero
	}

	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct usbmuxd_listen_request
	{
		public usbmuxd_header header;
	}

	/// <summary>
	/// 4 + 2 + 256 + 2 + 4 = 268 bytes. ByValTStr reserves one of the 256 bytes for the terminator,
	/// so serialNumber holds at most 255 characters.
	/// </summary>
	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct usbmuxd_device_record
	{
		public int deviceId;   // device ID
		public ushort productId;   // product ID
		[MarshalAs( UnmanagedType.ByValTStr, SizeConst = 256 )]
		public string serialNumber;// serial number
		public ushort padding;     // zero
		public int locationId; // location ID
	}

	[StructLayout( LayoutKind.Sequential, Pack = 1 )]
	internal struct usbmuxd_result_msg
	{
		public usbmuxd_result result;
	}

	internal enum usbmuxd_result
	{
		[System.Reflection.ObfuscationAttribute]
		Timeout = -4,
		[System.Reflection.ObfuscationAttribute]
		NotConnect = -3,
		[System.Reflection.ObfuscationAttribute]
		BadPacket = -2,
		Unknown = -1,
		[System.Reflection.ObfuscationAttribute]
		OK = 0,
		[System.Reflection.ObfuscationAttribute]
		BADCOMMAND = 1,
		[System.Reflection.ObfuscationAttribute]
		BADDEV = 2,
		[System.Reflection.ObfuscationAttribute]
		CONNREFUSED = 3,
		[System.Reflection.ObfuscationAttribute]
		BADVERSION = 6,
	}
}
