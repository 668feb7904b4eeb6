// Stands in for usbmuxd and an iPhone: lockdownd on port 62078. Plist requests (4-byte big-endian
// length + XML plist): QueryType, GetValue/SetValue (with domains), Pair (the trust dialog answers
// PairingDialogResponsePending once, then accepts; --deny-pairing refuses), ValidatePair,
// Unpair, StartSession (TLS, this side the server with a device certificate, the client proving
// itself with the pair record's host certificate), StopSession, StartService (PasswordProtected
// while --locked lasts), EnterRecovery and Goodbye.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace FakeIPhone
{
    public sealed partial class FakeDevice
    {
        private static readonly string[] Services =
        {
            "com.apple.mobilebackup2", "com.apple.afc", "com.apple.mobile.screenshotr", "com.apple.mobile.mobile_image_mounter",
            "com.apple.mobile.installation_proxy", "com.apple.mobile.diagnostics_relay", "com.apple.mobile.notification_proxy"
        };

        private bool trustDialogShown;
        private X509Certificate2 tlsCertificate;

        private void Lockdownd(Socket socket, Stream raw)
        {
            Stream io = raw;
            SslStream ssl = null;
            string sessionHost = null;
            while (true)
            {
                if (ssl != null && io == raw)
                {
                    // After StopSession the client may still send its TLS close_notify before plain plists.
                    byte[] peek = new byte[1];
                    if (socket.Receive(peek, 1, SocketFlags.Peek) == 0)
                    {
                        return;
                    }
                    if (peek[0] >= 0x14 && peek[0] <= 0x17)
                    {
                        while (ssl.Read(peek, 0, 1) > 0)
                        {
                        }
                    }
                    ssl = null;
                }
                NSDictionary request = Wire.ReadPlist(io) as NSDictionary;
                string name = Wire.Str(request, "Request");
                string domain = Wire.Str(request, "Domain");
                string key = Wire.Str(request, "Key");
                NSDictionary reply = Wire.Dict("Request", name);
                string error = null;
                string detail = string.Empty;
                switch (name)
                {
                    case "QueryType":
                        reply.Add("Type", "com.apple.mobile.lockdown");
                        break;
                    case "GetValue":
                        NSObject value = this.GetValue(domain, key);
                        if (domain != null)
                        {
                            reply.Add("Domain", domain);
                        }
                        if (key != null)
                        {
                            reply.Add("Key", key);
                        }
                        if (value == null)
                        {
                            error = "MissingValue";
                        }
                        else
                        {
                            reply.Add("Value", value);
                        }
                        detail = (domain ?? string.Empty) + " " + (key ?? "(all)");
                        break;
                    case "SetValue":
                        error = key == null || request.ObjectForKey("Value") == null ? "MissingValue" : this.SetValue(domain, key, request.ObjectForKey("Value"));
                        detail = (domain ?? string.Empty) + " " + key;
                        break;
                    case "Pair":
                        error = this.Pair(request.ObjectForKey("PairRecord") as NSDictionary, reply);
                        break;
                    case "ValidatePair":
                    case "Unpair":
                        string host = Wire.Str(request.ObjectForKey("PairRecord") as NSDictionary, "HostID") ?? Wire.Str(request, "HostID");
                        error = this.HostRecord(host) == null ? "InvalidHostID" : null;
                        if (error == null && name == "Unpair")
                        {
                            lock (this.sync)
                            {
                                File.Delete(Path.Combine(this.dataFolder, "PairRecords", host + ".plist"));
                                this.trustDialogShown = false;
                            }
                        }
                        detail = host;
                        break;
                    case "StartSession":
                        detail = Wire.Str(request, "HostID");
                        if (this.HostRecord(detail) == null)
                        {
                            error = "InvalidHostID";
                        }
                        else if (sessionHost != null)
                        {
                            error = "SessionActive";
                        }
                        else
                        {
                            reply.Add("SessionID", Guid.NewGuid().ToString().ToUpperInvariant());
                            reply.Add("EnableSessionSSL", true);
                        }
                        break;
                    case "StopSession":
                        error = sessionHost == null ? "NoRunningSession" : null;
                        break;
                    case "StartService":
                        detail = Wire.Str(request, "Service");
                        if (sessionHost == null)
                        {
                            error = "SessionInactive";
                        }
                        else if (this.IsLocked())
                        {
                            error = "PasswordProtected";
                        }
                        else if (!Services.Contains(detail) || (detail == "com.apple.mobile.screenshotr" && this.mountedSignature == null))
                        {
                            error = "InvalidService";
                        }
                        else
                        {
                            reply.Add("Service", detail);
                            reply.Add("Port", this.AddServicePort(detail));
                        }
                        break;
                    case "EnterRecovery":
                        this.PowerCycle(false);
                        break;
                    case "Goodbye":
                        break;
                    default:
                        error = "InvalidRequest";
                        break;
                }
                if (error != null)
                {
                    reply.Add("Error", error);
                }
                Wire.WritePlist(io, reply, false);
                Log("lockdownd", name + " " + detail + (error != null ? " -> " + error : string.Empty) + (io is SslStream ? " (TLS)" : string.Empty));
                if (name == "Goodbye")
                {
                    return;
                }
                if (name == "StartSession" && error == null)
                {
                    sessionHost = detail;
                    // The host proves itself with a certificate of its pair record (libimobiledevice sends the root one).
                    NSDictionary record = this.HostRecord(detail);
                    byte[][] known = new[] { "HostCertificate", "RootCertificate" }.Where(k => Wire.Data(record, k) != null)
                        .Select(k => X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(Wire.Data(record, k))).RawData).ToArray();
                    ssl = new SslStream(new TlsRecordStream(raw), true, (s, cert, chain, errors) => cert != null && known.Any(k => k.SequenceEqual(cert.GetRawCertData())));
                    ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = this.TlsCertificate(),
                        ClientCertificateRequired = true,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    });
                    io = ssl;
                }
                else if (name == "StopSession" && error == null)
                {
                    sessionHost = null;
                    io = raw;
                }
            }
        }

        private NSObject GetValue(string domain, string key)
        {
            NSDictionary values = new NSDictionary();
            NSDictionary stored = this.LoadPlist("State.plist").ObjectForKey(domain ?? "NoDomain") as NSDictionary;
            if (domain == null)
            {
                foreach (KeyValuePair<string, NSObject> item in this.identity)
                {
                    values.Add(item.Key, item.Value);
                }
                values.Add("PasswordProtected", this.IsLocked());
                values.Add("TrustedHostAttached", true);
                values.Add("HostAttached", true);
            }
            else if (domain == "com.apple.mobile.backup")
            {
                values.Add("WillEncrypt", this.BackupPassword != null);
            }
            foreach (KeyValuePair<string, NSObject> item in stored ?? new NSDictionary())
            {
                values[item.Key] = item.Value;
            }
            return key == null ? values : values.ObjectForKey(key);
        }

        private string SetValue(string domain, string key, NSObject value)
        {
            lock (this.sync)
            {
                if (domain == null && this.identity.ContainsKey(key))
                {
                    this.identity[key] = value;
                    this.SavePlist("Device.plist", this.identity);
                    return null;
                }
                NSDictionary state = this.LoadPlist("State.plist");
                NSDictionary values = state.ObjectForKey(domain ?? "NoDomain") as NSDictionary ?? new NSDictionary();
                values[key] = value;
                state[domain ?? "NoDomain"] = values;
                this.SavePlist("State.plist", state);
            }
            return null;
        }

        private string Pair(NSDictionary record, NSDictionary reply)
        {
            string host = Wire.Str(record, "HostID");
            if (this.denyPairing)
            {
                return "UserDeniedPairing";
            }
            if (this.IsLocked())
            {
                return "PasswordProtected";
            }
            try
            {
                byte[] devicePem = Wire.Data(record, "DeviceCertificate");
                byte[] certifiedKey = X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(devicePem)).GetRSAPublicKey().ExportRSAPublicKey();
                X509Certificate2.CreateFromPem(Encoding.ASCII.GetString(Wire.Data(record, "HostCertificate"))).Dispose();
                if (host == null || !certifiedKey.SequenceEqual(this.deviceKey.ExportRSAPublicKey()))
                {
                    return "InvalidPairRecord";
                }
            }
            catch (Exception)
            {
                return "InvalidPairRecord";
            }
            lock (this.sync)
            {
                if (this.HostRecord(host) == null && !this.trustDialogShown)
                {
                    this.trustDialogShown = true;
                    return "PairingDialogResponsePending";
                }
                byte[] escrowBag = RandomNumberGenerator.GetBytes(64);
                record["EscrowBag"] = new NSData(escrowBag);
                Directory.CreateDirectory(Path.Combine(this.dataFolder, "PairRecords"));
                this.SavePlist(Path.Combine("PairRecords", host + ".plist"), record);
                reply.Add("EscrowBag", escrowBag);
            }
            return null;
        }

        // lockdownd's own record of a paired host (kept beside usbmuxd's records, named by HostID).
        private NSDictionary HostRecord(string hostId)
        {
            if (string.IsNullOrEmpty(hostId) || hostId.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                return null;
            }
            string path = Path.Combine("PairRecords", hostId + ".plist");
            return File.Exists(Path.Combine(this.dataFolder, path)) ? this.LoadPlist(path) : null;
        }

        private bool IsLocked()
        {
            lock (this.sync)
            {
                if (this.locked && this.unlockAt == DateTime.MaxValue)
                {
                    this.unlockAt = DateTime.UtcNow.AddSeconds(3);
                }
                if (this.locked && DateTime.UtcNow >= this.unlockAt)
                {
                    this.locked = false;
                    Log("lockdownd", "the user unlocked the device");
                }
                return this.locked;
            }
        }

        private X509Certificate2 TlsCertificate()
        {
            lock (this.sync)
            {
                if (this.tlsCertificate == null)
                {
                    CertificateRequest request = new CertificateRequest("CN=" + this.UDID, this.deviceKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)))
                    {
                        this.tlsCertificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                    }
                }
                return this.tlsCertificate;
            }
        }

        private void RunService(string service, Stream stream)
        {
            switch (service)
            {
                case "com.apple.mobilebackup2": this.MobileBackup2(stream); break;
                case "com.apple.afc": this.Afc(stream); break;
                case "com.apple.mobile.screenshotr": this.Screenshotr(stream); break;
                case "com.apple.mobile.mobile_image_mounter": this.ImageMounter(stream); break;
                case "com.apple.mobile.installation_proxy": this.InstallationProxy(stream); break;
                case "com.apple.mobile.diagnostics_relay": this.DiagnosticsRelay(stream); break;
                case "com.apple.mobile.notification_proxy": this.NotificationProxy(stream); break;
            }
        }
    }
}
