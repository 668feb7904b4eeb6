// Stand-in for openssl-net's OpenSSL.Core.OpenSslException (no package serves openssl-net).
using System;

namespace OpenSSL.Core
{
    public class OpenSslException : Exception
    {
        public OpenSslException()
            : base("OpenSSL call failed.")
        {
        }
    }
}
