// Stand-in for openssl-net's OpenSSL.Core.Native (no package serves openssl-net): P/Invoke
// declarations into Debian's libssl.so.3 / libcrypto.so.3 for the calls OSslStream makes.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OpenSSL.Core
{
    public static class Native
    {
        private const string SslLibrary = "libssl.so.3";
        private const string CryptoLibrary = "libcrypto.so.3";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int VerifyCertCallback(int ok, IntPtr x509_store_ctx);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int pem_password_cb(IntPtr buf, int size, int rwflag, IntPtr userdata);

        #region libcrypto

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BIO_s_mem();

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr BIO_new(IntPtr type);

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void BIO_free(IntPtr bio);

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern int BIO_write(IntPtr bio, byte[] data, int len);

        /// <summary>
        /// A memory BIO holding a copy of the bytes (BIO_new_mem_buf itself would keep a pointer
        /// into the managed array after the call).
        /// </summary>
        public static IntPtr BIO_new_mem_buf(byte[] buf, int len)
        {
            IntPtr bio = BIO_new(BIO_s_mem());
            if (bio != IntPtr.Zero && len > 0 && BIO_write(bio, buf, len) != len)
            {
                BIO_free(bio);
                return IntPtr.Zero;
            }
            return bio;
        }

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "PEM_read_bio_X509")]
        private static extern IntPtr PEM_read_bio_X509_native(IntPtr bp, ref IntPtr x509, pem_password_cb cb, IntPtr u);

        public static IntPtr PEM_read_bio_X509(IntPtr bp, out IntPtr x509, pem_password_cb cb, IntPtr u)
        {
            x509 = IntPtr.Zero;
            return PEM_read_bio_X509_native(bp, ref x509, cb, u);
        }

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "PEM_read_bio_RSAPrivateKey")]
        private static extern IntPtr PEM_read_bio_RSAPrivateKey_native(IntPtr bp, ref IntPtr rsa, pem_password_cb cb, IntPtr u);

        public static IntPtr PEM_read_bio_RSAPrivateKey(IntPtr bp, out IntPtr rsa, pem_password_cb cb, IntPtr u)
        {
            rsa = IntPtr.Zero;
            return PEM_read_bio_RSAPrivateKey_native(bp, ref rsa, cb, u);
        }

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void X509_free(IntPtr x509);

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RSA_free(IntPtr rsa);

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ERR_remove_thread_state(IntPtr tid);

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern nuint ERR_get_error();

        [DllImport(CryptoLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern void ERR_error_string_n(nuint e, byte[] buf, nuint len);

        #endregion

        #region libssl

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr TLSv1_1_method();

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SSL_CTX_new(IntPtr method);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_CTX_free(IntPtr ctx);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_CTX_use_certificate(IntPtr ctx, IntPtr x509);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_CTX_use_RSAPrivateKey(IntPtr ctx, IntPtr rsa);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SSL_new(IntPtr ctx);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_free(IntPtr ssl);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_shutdown(IntPtr ssl);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_set_connect_state(IntPtr ssl);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_set_verify(IntPtr ssl, int mode, VerifyCertCallback callback);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SSL_set_bio(IntPtr ssl, IntPtr rbio, IntPtr wbio);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_do_handshake(IntPtr ssl);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_get_error(IntPtr ssl, int ret);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_read(IntPtr ssl, IntPtr buf, int num);

        [DllImport(SslLibrary, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SSL_write(IntPtr ssl, IntPtr buf, int num);

        #endregion

        private static readonly string[] sslErrorNames =
        {
            "SSL_ERROR_NONE", "SSL_ERROR_SSL", "SSL_ERROR_WANT_READ", "SSL_ERROR_WANT_WRITE",
            "SSL_ERROR_WANT_X509_LOOKUP", "SSL_ERROR_SYSCALL", "SSL_ERROR_ZERO_RETURN", "SSL_ERROR_WANT_CONNECT",
            "SSL_ERROR_WANT_ACCEPT", "SSL_ERROR_WANT_ASYNC", "SSL_ERROR_WANT_ASYNC_JOB", "SSL_ERROR_WANT_CLIENT_HELLO_CB",
            "SSL_ERROR_WANT_RETRY_VERIFY"
        };

        /// <summary>
        /// The name of an SSL_get_error code, followed by the oldest entry of the thread's error queue.
        /// </summary>
        public static string errorstring(int err)
        {
            string text = (err >= 0 && err < sslErrorNames.Length) ? sslErrorNames[err] : "SSL_ERROR " + err;

            nuint code = ERR_get_error();
            if (code != 0)
            {
                byte[] buffer = new byte[256];
                ERR_error_string_n(code, buffer, (nuint)buffer.Length);
                int length = Array.IndexOf(buffer, (byte)0);
                text += ": " + Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
            }

            return text;
        }
    }
}
