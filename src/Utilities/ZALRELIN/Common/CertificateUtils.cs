using System;
using System.Security.Cryptography;
using System.Text;

namespace ZALRELIN.Common
{
    public static class CertificateUtils
    {
        public static byte[] MakeCertificatePEM(byte[] derCertificate)
        {
            if (derCertificate == null)
            {
                return null;
            }
            return Encoding.ASCII.GetBytes(PemEncoding.WriteString("CERTIFICATE", derCertificate) + "\n");
        }

        /// <summary>
        /// The key as a PKCS#1 "RSA PRIVATE KEY" PEM; null when there is no key.
        /// </summary>
        public static byte[] MakePrivateKeyPEM(RSA rsa)
        {
            if (rsa == null)
            {
                return null;
            }
            return Encoding.ASCII.GetBytes(PemEncoding.WriteString("RSA PRIVATE KEY", rsa.ExportRSAPrivateKey()) + "\n");
        }
    }
}
