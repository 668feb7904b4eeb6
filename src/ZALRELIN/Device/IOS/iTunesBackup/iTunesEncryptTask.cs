/*
 * Encrypts or decrypts a backup folder with a password as async tasks, passing the work to a
 * native library through P/Invoke. Each task checks the password and the source folder, tries to
 * set the native log path, then makes one native call whose int return becomes ErrorCode, with 0
 * counting as success. Progress arrives through a callback delegate and is forwarded only when it
 * is positive. Cancel calls the matching native cancel function before the base Cancel.
 */
using System;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Configuration;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    class iTunesEncryptTask:AsyncTask
    {
        
        /// <summary>
        /// These three values are set only by the constructor and are passed unchanged to the
        /// native call.
        /// </summary>
        string passWord;
        string backupDir;
        string saveDir;
        public iTunesEncryptTask(string password, string backupdir, string savedir, SyncCompletedHandler completed, Object userstate)
            : base(completed, userstate)
        {
            passWord = password;
            backupDir = backupdir;
            saveDir = savedir;
        }
        public override void Cancel()
        {
            iTunesEncryptDLL.encrypt_cancel();
            base.Cancel();
        }
        protected override bool OnWork(object workUserState)
        {
            // Codes -1 (empty password) and -2 (empty or missing source folder) are set on the
            // managed side before the native library is touched. saveDir is not checked here.
            if(string.IsNullOrEmpty(passWord))
            {
                Loger.WriteLine("please putin itunes encrypt password", LogLevel.DEVICE);
                ErrorCode = -1;
                ErrorText = "Password is null";
                return false;
            }
            if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
            {
                Loger.WriteLine("Backup path is no files", LogLevel.DEVICE);
                ErrorCode = -2;
                ErrorText = "Backup path is no files";
                return false;
            }
            // A failure to set the log path is only logged, so encryption still goes ahead without
            // a native log file.
            try
            {
                iTunesEncryptDLL.encrypt_set_log_path(iTunesConfig.LogPath);
            }
            catch (System.Exception ex)
            {
                Loger.WriteLine("encrypt_set_log_path failed: " + ex, LogLevel.DEVICE);
            }
            // The native return code is stored as it is, so any nonzero value fails the task and
            // becomes the ErrorCode the caller sees.
            ErrorCode = iTunesEncryptDLL.encrypt_files_main(passWord, backupDir, saveDir, EncryptProgress);
            return ErrorCode == 0;
        }

        /// <summary>
        /// Drops values of 0 or below. For example, a 0.0 sent at the start produces no progress
        /// event, while 0.25 is forwarded.
        /// </summary>
        private void EncryptProgress(double progress)
        {
            if (progress > 0)
            {
                OnProgress(progress);
            }
        }
    }

    /// <summary>
    /// Same flow as iTunesEncryptTask, using the decode_* entry points, the same -1/-2 checks and
    /// the same log file path.
    /// </summary>
    class iTunesDecryptTask : AsyncTask
    {

        string passWord;
        string backupDir;
        string saveDir;
        public iTunesDecryptTask(string password, string backupdir, string savedir, SyncCompletedHandler completed, Object userstate)
            : base(completed, userstate)
        {
            passWord = password;
            backupDir = backupdir;
            saveDir = savedir;
        }
        public override void Cancel()
        {
            iTunesEncryptDLL.decode_cancel();
            base.Cancel();
        }
        protected override bool OnWork(object workUserState)
        {
            if (string.IsNullOrEmpty(passWord))
            {
                Loger.WriteLine("please putin itunes decrypt password", LogLevel.DEVICE);
                ErrorCode = -1;
                ErrorText = "Password is null";
                return false;
            }
            if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir))
            {
                Loger.WriteLine("Backup path is no files ", LogLevel.DEVICE);
                ErrorCode = -2;
                ErrorText = "Backup path is no files";
                return false;
            }
            try
            {
                iTunesEncryptDLL.decode_set_log_path(iTunesConfig.LogPath);
            }
            catch (System.Exception ex)
            {
                Loger.WriteLine("decode_set_log_path failed: " + ex, LogLevel.DEVICE);
            }
            // The native result decides success, and 0 means the decryption completed.
            ErrorCode = iTunesEncryptDLL.decode_file_main(passWord, backupDir, saveDir, DecryptProgress);
            return ErrorCode == 0;
        }
        private void DecryptProgress(double progress)
        {
            if (progress > 0)
            {
                OnProgress(progress);
            }
        }
    }
    /// <summary>
    /// Cdecl entry points of the native iTunesDecrypt library. Paths and log file names go through
    /// a custom UTF-8 marshaler, while the password uses default string marshalling.
    /// </summary>
    class iTunesEncryptDLL
    {
        internal const string DLLNAME = "iTunesDecrypt";
        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int encrypt_files_main(string password, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string backupPath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string outPath, progress_cb_t progress);

        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void encrypt_cancel();

        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void encrypt_set_log_path([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string filePath);

        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int decode_file_main(string password, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string backupPath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string outPath, progress_cb_t progress);

        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void decode_cancel();
        [System.Runtime.InteropServices.DllImport(DLLNAME, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern void decode_set_log_path([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.CustomMarshaler, MarshalType = "ZALRELIN.Common.UTF8Marshaler, Utilities, Version=3.0.0.0, Culture=neutral, PublicKeyToken=a0a98582c8d3e9fb")]string filePath);

        /// <summary>
        /// The callback signature that the native side calls with a double progress value during
        /// the encrypt and decode calls.
        /// </summary>
        public delegate void progress_cb_t(double progress);
    }
}
