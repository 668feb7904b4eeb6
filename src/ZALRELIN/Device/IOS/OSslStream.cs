/*
 * Wraps another stream in an OpenSSL client session that is reached through the library's native
 * bindings. The constructors only store the inner stream and the callbacks. AuthenticateAsClient
 * then builds the native context and session with the first supplied client certificate and its
 * RSA key, and runs the handshake. It stores both native handles only when the handshake returns
 * 1. Once the session handle is nonzero, Read and Write go through SSL_read and SSL_write; before
 * that they pass straight to the inner stream. Close shuts down and frees the handles.
 */
using OpenSSL.Core;
using System;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS
{
    class OSslStream : Stream
    {
        /// <summary>
        /// Underlying transport; it is closed by Close unless leaveInnerStreamOpen is true.
        /// </summary>
        private Stream innerStream;
        private bool leaveInnerStreamOpen;
        private System.Net.Security.RemoteCertificateValidationCallback userCertificateValidationCallback;
        private System.Net.Security.LocalCertificateSelectionCallback userCertificateSelectionCallback;

        /// <summary>
        /// Both handles stay zero until AuthenticateAsClient completes. A nonzero ssl is what moves
        /// Read and Write onto the native path, and Close resets both to zero.
        /// </summary>
        private IntPtr ssl;
        private IntPtr ssl_ctx;
        /// <summary>
        /// Kept in a field so the delegate handed to native code is not garbage-collected while the
        /// session can still call it.
        /// </summary>
        private Native.VerifyCertCallback vertyCertCallback;

        public OSslStream(Stream innerStream, bool leaveInnerStreamOpen) : this(innerStream, leaveInnerStreamOpen, null)
        {
        }

        public OSslStream(Stream innerStream, bool leaveInnerStreamOpen, System.Net.Security.RemoteCertificateValidationCallback userCertificateValidationCallback) : this(innerStream, leaveInnerStreamOpen, userCertificateValidationCallback, null)
        {
        }

        public OSslStream(Stream innerStream, bool leaveInnerStreamOpen, System.Net.Security.RemoteCertificateValidationCallback userCertificateValidationCallback, System.Net.Security.LocalCertificateSelectionCallback userCertificateSelectionCallback)
        {
            this.innerStream = innerStream;
            this.leaveInnerStreamOpen = leaveInnerStreamOpen;
            this.userCertificateValidationCallback = userCertificateValidationCallback;
            this.userCertificateSelectionCallback = userCertificateSelectionCallback;

            // Built once per instance so every session reuses the same rooted delegate.
            vertyCertCallback = new Native.VerifyCertCallback(ssl_verify_callback);
        }
        /// <summary>
        /// The base Close runs first, then the inner stream is closed, then the native session is
        /// freed; the native shutdown therefore happens after the inner stream may already be
        /// closed.
        /// </summary>
        public override void Close()
        {
            base.Close();
            //  Push down the Close() call
            if (!leaveInnerStreamOpen)
            {
                innerStream.Close();
            }

            //  Free the SSL structure
            IntPtr ssl = this.ssl;
            // Skipped when authentication never succeeded, because the handles are zero then.
            if (ssl != IntPtr.Zero)
            {
                Native.SSL_shutdown(ssl);
                Native.SSL_free(ssl);
                Native.SSL_CTX_free(this.ssl_ctx);
                // Zeroing the handles makes a second Close skip the frees, and makes later Read
                // and Write calls fall back to the inner stream.
                this.ssl = IntPtr.Zero;
                this.ssl_ctx = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Requires at least one certificate; only element 0 is used, and it must be an
        /// X509Certificate2 with an RSACryptoServiceProvider private key. On each failure after the
        /// BIOs exist, the code frees what it owns so far, logs the error and throws
        /// OpenSslException.
        /// </summary>
        public void AuthenticateAsClient(string targetHost, X509CertificateCollection clientCertificates, SslProtocols enabledSslProtocols, bool checkCertificateRevocation)
        {
            if (null == clientCertificates || clientCertificates.Count == 0)
            {
                throw new ArgumentException("clientCertificates");
            }

            // Memory BIOs for the session's input and output; they are freed by hand until
            // SSL_set_bio hands them to the session.
            IntPtr sslRBio = Native.BIO_new(Native.BIO_s_mem());
            IntPtr sslWBio = Native.BIO_new(Native.BIO_s_mem());

            // The context is created from TLSv1_1_method.
            IntPtr pCtx = Native.SSL_CTX_new(Native.TLSv1_1_method());
            if (pCtx == IntPtr.Zero)
            {
                Loger.WriteError("ERROR: Could not create SSL context.");
                Native.BIO_free(sslRBio);
                Native.BIO_free(sslWBio);
                throw new OpenSslException();
            }

            X509Certificate2 x509 = (X509Certificate2)clientCertificates[0];

            // The certificate is exported as DER and passed through MakeCertificatePEM, so that
            // PEM_read_bio_X509 can parse it from a memory buffer.
            byte[] arrCertificate = CertificateUtils.MakeCertificatePEM(x509.Export(X509ContentType.Cert));
            IntPtr ptrCertificate = Native.BIO_new_mem_buf(arrCertificate, arrCertificate.Length);
            Native.PEM_read_bio_X509(ptrCertificate, out var cert, null, IntPtr.Zero);
            Native.BIO_free(ptrCertificate);

            // SSL_CTX_use_certificate takes its own reference, so the local X509 is freed on both
            // the failure and the success path.
            if (Native.SSL_CTX_use_certificate(pCtx, cert) != 1)
            {
                Loger.WriteError("WARNING: Could not load RootCertificate");
                Native.X509_free(cert);
                Native.BIO_free(sslRBio);
                Native.BIO_free(sslWBio);
                Native.SSL_CTX_free(pCtx);
                throw new OpenSslException();
            }
            Native.X509_free(cert);

            // The as-cast gives null for any key that is not an RSACryptoServiceProvider.
            byte[] arrPrivateKey = CertificateUtils.MakePrivateKeyPEM(x509.PrivateKey as RSACryptoServiceProvider);
            IntPtr ptrPrivateKey = Native.BIO_new_mem_buf(arrPrivateKey, arrPrivateKey.Length);
            Native.PEM_read_bio_RSAPrivateKey(ptrPrivateKey, out var key, null, IntPtr.Zero);
            Native.BIO_free(ptrPrivateKey);

            // As with the certificate, the context keeps its own reference to the RSA key, so the
            // local key is freed either way.
            if (Native.SSL_CTX_use_RSAPrivateKey(pCtx, key) != 1)
            {
                Loger.WriteError("WARNING: Could not load RootPrivateKey");
                Native.RSA_free(key);
                Native.BIO_free(sslRBio);
                Native.BIO_free(sslWBio);
                Native.SSL_CTX_free(pCtx);
                throw new OpenSslException();
            }
            Native.RSA_free(key);

            IntPtr ssl = Native.SSL_new(pCtx);

            if (ssl == IntPtr.Zero)
            {
                Loger.WriteError("ERROR: Could not create SSL object");
                Native.BIO_free(sslRBio);
                Native.BIO_free(sslWBio);
                Native.SSL_CTX_free(pCtx);
                throw new OpenSslException();
            }

            // The session is set to the client role, peer verification mode 0 is set with the
            // stored callback, and the BIOs are attached. Once they are attached, SSL_free
            // releases the BIOs, which is why the handshake failure path frees only the session
            // and the context.
            Native.SSL_set_connect_state(ssl);
            Native.SSL_set_verify(ssl, 0, vertyCertCallback);
            Native.SSL_set_bio(ssl, sslRBio, sslWBio);
            // A return of 1 means the handshake finished. Any other value is turned into an
            // SSL_get_error code for the log before both handles are freed.
            int ssl_ret = Native.SSL_do_handshake(ssl);
            if (ssl_ret != 1)
            {
                int ssl_error = Native.SSL_get_error(ssl, ssl_ret);
                Loger.WriteError(string.Format("ERROR in SSL_do_handshake: {0}", Native.errorstring(ssl_error)));
                Native.SSL_free(ssl);
                Native.SSL_CTX_free(pCtx);
                throw new OpenSslException();
            }


            // The handles are published only after success, so a failed call leaves the stream in
            // pass-through mode.
            this.ssl = ssl;
            this.ssl_ctx = pCtx;

            //  Remove any residue left in the GlobalErrorStore that may contain messages
            Native.ERR_remove_thread_state(IntPtr.Zero);
        }

        /// <summary>
        /// Returns 1 whatever the preverify result is, so a peer certificate never stops the
        /// handshake here.
        /// </summary>
        private int ssl_verify_callback(int ok, IntPtr x509_store_ctx)
        {
            return 1;
        }

        /// <summary>
        /// With a session, this loops until count bytes have arrived, or until SSL_read returns 0
        /// or less, or until Close zeroes the handle. It returns the bytes gathered so far, so a
        /// failure after 5 of 10 bytes returns 5 and gives no error code.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (ssl != IntPtr.Zero)
            {
                unsafe
                {
                    // Pins the array so the native call can write into it. Because this takes the
                    // address of buffer[offset], offset must index a real element, even when count
                    // is 0.
                    fixed (byte* pbuffer = &buffer[offset])
                    {
                        int read = 0;
                        while (read < count)
                        {
                            if (IntPtr.Zero == ssl)
                            {
                                break;
                            }
                            int result = Native.SSL_read(ssl, (IntPtr)(pbuffer + read), count - read);
                            if (result <= 0)
                            {
                                break;
                            }

                            read += result;
                        }
                        return read;
                    }
                }
            }
            else
            {
                return innerStream.Read(buffer, offset, count);
            }
        }

        /// <summary>
        /// Unlike Read, a native write that returns 0 or less throws OpenSslException. Partial
        /// writes are repeated until all count bytes are written.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (ssl != IntPtr.Zero)
            {
                unsafe
                {
                    fixed (byte* pbuffer = &buffer[offset])
                    {
                        int write = 0;
                        while (write < count)
                        {
                            int result = Native.SSL_write(ssl, (IntPtr)(pbuffer + write), count - write);
                            if (result <= 0)
                            {
                                throw new OpenSslException();
                            }
                            write += result;
                        }
                        return;
                    }

                }
            }
            else
            {
                innerStream.Write(buffer, offset, count);
            }
        }

        public override bool CanRead
        {
            get { return innerStream.CanRead; }
        }

        public override bool CanWrite
        {
            get { return innerStream.CanWrite; }
        }

        /// <summary>
        /// Seeking, setting Position and reading Length all throw, while the Position getter and
        /// SetLength are passed to the inner stream.
        /// </summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanTimeout
        {
            get { return innerStream.CanTimeout; }
        }

        public override void Flush()
        {
            innerStream.Flush();
        }

        public override int ReadTimeout
        {
            get
            {
                return innerStream.ReadTimeout;
            }
            set
            {
                innerStream.ReadTimeout = value;
            }
        }

        public override void SetLength(long value)
        {
            innerStream.SetLength(value);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override long Position
        {
            get
            {
                return innerStream.Position;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
