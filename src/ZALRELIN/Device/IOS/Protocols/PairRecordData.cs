namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A lockdown pair record: the certificates and keys a host and a device share after pairing.
    /// </summary>
    public class PairRecordData
    {
        /// <param name="data">the record as a plist (XML or binary)</param>
        /// <param name="strict">true: the record must hold the host and root certificates and the host key</param>
        public PairRecordData(byte[] data, bool strict)
        {
            NSDictionary dict;
            using (MemoryStream ms = new MemoryStream(data))
            {
                dict = NSPropertyList.FromStream(ms).ContentDict;
            }
            this.DeviceCertificate = dict.TryGetValue<byte[]>("DeviceCertificate", null);
            this.HostCertificate = dict.TryGetValue<byte[]>("HostCertificate", null);
            this.HostPrivateKey = dict.TryGetValue<byte[]>("HostPrivateKey", null);
            this.RootCertificate = dict.TryGetValue<byte[]>("RootCertificate", null);
            this.RootPrivateKey = dict.TryGetValue<byte[]>("RootPrivateKey", null);
            this.EscrowBag = dict.TryGetValue<byte[]>("EscrowBag", null);
            this.HostID = dict.TryGetString("HostID");
            this.SystemBUID = dict.TryGetString("SystemBUID");
            this.WiFiMACAddress = dict.TryGetString("WiFiMACAddress");

            if (strict && (this.HostCertificate == null || this.HostPrivateKey == null || this.RootCertificate == null || string.IsNullOrEmpty(this.HostID)))
            {
                throw new InvalidDataException("Incomplete pair record");
            }
        }

        private PairRecordData()
        {
        }

        internal byte[] DeviceCertificate { get; private set; }

        internal byte[] HostCertificate { get; private set; }

        internal byte[] HostPrivateKey { get; private set; }

        internal byte[] RootCertificate { get; private set; }

        internal byte[] RootPrivateKey { get; private set; }

        internal byte[] EscrowBag { get; set; }

        internal string HostID { get; private set; }

        internal string SystemBUID { get; private set; }

        internal string WiFiMACAddress { get; set; }

        /// <param name="withPrivateKeys">true: the whole record as it is stored; false: the part the device is sent when pairing</param>
        public NSDictionary ToPList(bool withPrivateKeys)
        {
            NSDictionary dict = new NSDictionary();
            AddValue(dict, "DeviceCertificate", this.DeviceCertificate);
            AddValue(dict, "HostCertificate", this.HostCertificate);
            AddValue(dict, "HostID", this.HostID);
            AddValue(dict, "RootCertificate", this.RootCertificate);
            AddValue(dict, "SystemBUID", this.SystemBUID);
            if (withPrivateKeys)
            {
                AddValue(dict, "HostPrivateKey", this.HostPrivateKey);
                AddValue(dict, "RootPrivateKey", this.RootPrivateKey);
                AddValue(dict, "EscrowBag", this.EscrowBag);
                AddValue(dict, "WiFiMACAddress", this.WiFiMACAddress);
            }
            return dict;
        }

        /// <summary>
        ///     The host certificate with its private key, for the TLS sessions.
        /// </summary>
        internal X509Certificate2 GetHostCertificate()
        {
            using (X509Certificate2 cert = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(this.HostCertificate), Encoding.ASCII.GetString(this.HostPrivateKey)))
            {
                // a PKCS#12 round trip gives a key SslStream can use on every platform
                return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
            }
        }

        /// <summary>
        ///     A new record: root, host and device certificates (the device's from its public key, PEM), signed by the root key.
        /// </summary>
        internal static PairRecordData Create(byte[] devicePublicKey, string systemBuid)
        {
            DateTimeOffset notBefore = DateTimeOffset.UtcNow.AddDays(-1);
            DateTimeOffset notAfter = notBefore.AddYears(10);
            X500DistinguishedName noName = new X500DistinguishedName(string.Empty);

            using (RSA deviceKey = RSA.Create())
            using (RSA rootKey = RSA.Create(2048))
            using (RSA hostKey = RSA.Create(2048))
            {
                deviceKey.ImportFromPem(Encoding.ASCII.GetString(devicePublicKey));
                X509SignatureGenerator signer = X509SignatureGenerator.CreateForRSA(rootKey, RSASignaturePadding.Pkcs1);

                PairRecordData record = new PairRecordData();
                record.RootCertificate = CreateCertificate(noName, rootKey, signer, true, notBefore, notAfter);
                record.HostCertificate = CreateCertificate(noName, hostKey, signer, false, notBefore, notAfter);
                record.DeviceCertificate = CreateCertificate(noName, deviceKey, signer, false, notBefore, notAfter);
                record.RootPrivateKey = Encoding.ASCII.GetBytes(rootKey.ExportRSAPrivateKeyPem() + "\n");
                record.HostPrivateKey = Encoding.ASCII.GetBytes(hostKey.ExportRSAPrivateKeyPem() + "\n");
                record.HostID = Guid.NewGuid().ToString().ToUpperInvariant();
                record.SystemBUID = systemBuid;
                return record;
            }
        }

        private static byte[] CreateCertificate(X500DistinguishedName subject, RSA key, X509SignatureGenerator signer, bool isCA,
            DateTimeOffset notBefore, DateTimeOffset notAfter)
        {
            CertificateRequest request = new CertificateRequest(subject, new PublicKey(key), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(isCA, false, 0, true));
            if (!isCA)
            {
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            }
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using (X509Certificate2 cert = request.Create(subject, signer, notBefore, notAfter, new byte[] { 0 }))
            {
                return Encoding.ASCII.GetBytes(cert.ExportCertificatePem() + "\n");
            }
        }

        private static void AddValue(NSDictionary dict, string key, object value)
        {
            if (value != null)
            {
                dict.Add(key, value);
            }
        }
    }
}
