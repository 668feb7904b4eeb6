/*
 * Delegate type for handlers that receive a sender and BackupFileEventArgs.
 */
namespace ZALRELIN.Device.IOS.Protocols
{
	public delegate void BackupFileEventHandler( object sender, BackupFileEventArgs e );

}
