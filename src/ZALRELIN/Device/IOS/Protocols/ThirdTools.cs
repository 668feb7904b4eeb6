/*
 * Declares entry points into the native library loaded under the name tools, all using the C
 * calling convention. The backup and restore calls return an integer code that the tasks compare
 * with BackupErrorCode values. They report progress through a callback and pass error text back
 * through the ref string parameter. The marshaler keeps a callback delegate alive only for the
 * duration of the call it was passed to.
 */
using System.Runtime.InteropServices;

namespace ZALRELIN.Device.IOS.Protocols{
    internal class ThirdTools {
        /// <summary>
        /// 执行备份
        /// </summary>
        /// <param name="backup_dir"></param>
        /// <param name="uuid"></param>
        /// <param name="mode"></param>
        /// <param name="progress_cb"></param>
        /// <param name="errortext"></param>
        /// <returns></returns>
        [DllImport("tools", CallingConvention = CallingConvention.Cdecl)]
        public static extern int doBackup(string backup_dir, string uuid, int mode, filter filter, progress_backup_restore_cb progress_cb, ref string errortext);

        /// <summary>
        /// 执行恢复
        /// </summary>
        /// <param name="src_dir"></param>
        /// <param name="uuid"></param>
        /// <param name="password"></param>
        /// <param name="progress_cb"></param>
        /// <param name="errortext"></param>
        /// <returns></returns>
        [DllImport("tools", CallingConvention = CallingConvention.Cdecl)]
        public static extern int doRestore(string src_dir, string uuid, cmd_flags flag, string password, progress_backup_restore_cb progress_cb, ref string errortext);
        /// <summary>
        /// 取消备份
        /// </summary>
        [DllImport("tools", CallingConvention = CallingConvention.Cdecl)]
        public static extern void cancelBackUp();

        /// <summary>
        /// Like cancelBackUp, it takes no arguments, so it names no particular restore.
        /// </summary>
        [DllImport("tools", CallingConvention = CallingConvention.Cdecl)]
        public static extern void cancelRestore();

        /// <summary>
        /// Returns an integer code like doBackup, but takes a backup_tmp folder and a noteGroupGuid
        /// string instead of a mode and a filter.
        /// </summary>
        [DllImport("tools", CallingConvention = CallingConvention.Cdecl)]
        public static extern int doCustomBackup(string backup_dir, string backup_tmp, string uuid, progress_backup_restore_cb progress_cb, string noteGroupGuid);
    }
}
