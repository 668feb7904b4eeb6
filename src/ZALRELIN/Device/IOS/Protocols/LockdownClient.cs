namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using ZALRELIN.Common;
    using ZALRELIN.Device.IOS.Models;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     A lockdownd client: XML plist requests with a 4-byte big-endian length, TLS after StartSession.
    /// </summary>
    internal class LockdownClient
    {
        private const string Label = "ZALRELIN";

        private static readonly Dictionary<string, PairRecordData> pendingRecords = new Dictionary<string, PairRecordData>(StringComparer.OrdinalIgnoreCase);

        private readonly int deviceId;
        private ServiceSocket socket;
        private string udid;
        private string sessionId;
        private PairRecordData pairRecord;

        internal LockdownClient(int deviceId, Socket socket)
        {
            this.deviceId = deviceId;
            if (socket != null)
            {
                this.socket = new ServiceSocket(socket);
                this.socket.ReceiveTimeout = 30000;
                this.socket.SendTimeout = 30000;
            }
        }

        /// <summary>
        ///     The pair record of the running session.
        /// </summary>
        internal PairRecordData PairRecord
        {
            get { return this.pairRecord; }
        }

        public string QueryType()
        {
            NSDictionary reply;
            if (this.Request("QueryType", new NSDictionary(), out reply) != LockdownErrorCode.Success)
            {
                return null;
            }
            return reply.TryGetString("Type");
        }

        /// <summary>
        ///     GetValue; a null domain or key asks for every value of the domain or every domain.
        /// </summary>
        public LockdownErrorCode GetValue(string domain, string key, out object value)
        {
            value = null;
            NSDictionary request = new NSDictionary();
            if (!string.IsNullOrEmpty(domain))
            {
                request.Add("Domain", domain);
            }
            if (!string.IsNullOrEmpty(key))
            {
                request.Add("Key", key);
            }
            NSDictionary reply;
            LockdownErrorCode code = this.Request("GetValue", request, out reply);
            if (code == LockdownErrorCode.Success && !reply.TryGetValue("Value", out value))
            {
                code = LockdownErrorCode.MissingValue;
            }
            return code;
        }

        /// <summary>
        ///     Pairs with new certificates from the device's public key and saves the record through UserPref.
        /// </summary>
        public LockdownErrorCode Pair()
        {
            string udid = this.Udid;
            if (udid == null)
            {
                return this.socket == null ? LockdownErrorCode.MuxConnect : LockdownErrorCode.Read;
            }

            object devicePublicKey;
            LockdownErrorCode code = this.GetValue(null, "DevicePublicKey", out devicePublicKey);
            if (code != LockdownErrorCode.Success)
            {
                return code;
            }
            if (!(devicePublicKey is byte[]))
            {
                return LockdownErrorCode.MissingValue;
            }

            PairRecordData record;
            lock (pendingRecords)
            {
                pendingRecords.TryGetValue(udid, out record);
            }
            if (record == null)
            {
                string buid;
                if (!UserPref.ReadSystemBuid(out buid))
                {
                    buid = UserPref.GenerateSystemBuid();
                    UserPref.SaveSystemBuid(buid);
                }
                try
                {
                    record = PairRecordData.Create((byte[])devicePublicKey, buid);
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("[Lockdown] create pair record failed: ", ex);
                    return LockdownErrorCode.Crypto;
                }
            }

            NSDictionary options = new NSDictionary();
            options.Add("ExtendedPairingErrors", true);
            NSDictionary request = new NSDictionary();
            request.Add("PairRecord", record.ToPList(false));
            request.Add("ProtocolVersion", "2");
            request.Add("PairingOptions", options);
            NSDictionary reply;
            code = this.Request("Pair", request, out reply);
            lock (pendingRecords)
            {
                // while the user has not answered the trust dialog, ask again with the same host
                if (code == LockdownErrorCode.PairingDialogResponsePending)
                {
                    pendingRecords[udid] = record;
                }
                else
                {
                    pendingRecords.Remove(udid);
                }
            }
            if (code != LockdownErrorCode.Success)
            {
                return code;
            }

            record.EscrowBag = reply.TryGetValue<byte[]>("EscrowBag", null);
            object wifiAddress;
            if (this.GetValue(null, "WiFiAddress", out wifiAddress) == LockdownErrorCode.Success)
            {
                record.WiFiMACAddress = wifiAddress as string;
            }
            if (!UserPref.SavePairRecord(udid, record))
            {
                return LockdownErrorCode.SavePairRecordFailed;
            }
            Loger.WriteLine("[Lockdown] paired with " + udid, LogLevel.Info);
            return LockdownErrorCode.Success;
        }

        public LockdownErrorCode ValidatePair()
        {
            PairRecordData record = this.ReadPairRecord();
            if (record == null)
            {
                return this.socket == null ? LockdownErrorCode.MuxConnect : LockdownErrorCode.MissingPairRecord;
            }
            NSDictionary request = new NSDictionary();
            request.Add("PairRecord", record.ToPList(false));
            request.Add("ProtocolVersion", "2");
            NSDictionary reply;
            return this.Request("ValidatePair", request, out reply);
        }

        /// <summary>
        ///     Unpairs on the device and deletes the host's pair record.
        /// </summary>
        public LockdownErrorCode Unpair()
        {
            PairRecordData record = this.ReadPairRecord();
            if (record == null)
            {
                return this.socket == null ? LockdownErrorCode.MuxConnect : LockdownErrorCode.MissingPairRecord;
            }
            NSDictionary pairRecord = new NSDictionary();
            pairRecord.Add("HostID", record.HostID);
            NSDictionary request = new NSDictionary();
            request.Add("PairRecord", pairRecord);
            request.Add("ProtocolVersion", "2");
            NSDictionary reply;
            LockdownErrorCode code = this.Request("Unpair", request, out reply);
            if (code == LockdownErrorCode.Success || code == LockdownErrorCode.InvalidHostID)
            {
                UserPref.DeletePairRecord(this.Udid);
            }
            return code;
        }

        /// <summary>
        ///     Starts a session with the stored pair record, in TLS when the device asks for it.
        /// </summary>
        public LockdownErrorCode StartSession()
        {
            if (this.sessionId != null)
            {
                return LockdownErrorCode.Success;
            }
            PairRecordData record = this.ReadPairRecord();
            if (record == null)
            {
                return this.socket == null ? LockdownErrorCode.MuxConnect : LockdownErrorCode.MissingPairRecord;
            }

            NSDictionary request = new NSDictionary();
            request.Add("HostID", record.HostID);
            request.Add("SystemBUID", record.SystemBUID ?? string.Empty);
            request.Add("ProtocolVersion", "2");
            NSDictionary reply;
            LockdownErrorCode code = this.Request("StartSession", request, out reply);
            if (code != LockdownErrorCode.Success)
            {
                return code;
            }
            this.sessionId = reply.TryGetString("SessionID");
            if (reply.TryGetValue("EnableSessionSSL", false))
            {
                bool secured;
                try
                {
                    secured = this.socket.StartTls(record.GetHostCertificate());
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("[Lockdown] host certificate unusable: ", ex);
                    secured = false;
                }
                if (!secured)
                {
                    this.sessionId = null;
                    this.Close();
                    return LockdownErrorCode.Crypto;
                }
            }
            this.pairRecord = record;
            return LockdownErrorCode.Success;
        }

        public LockdownErrorCode StopSession()
        {
            if (this.sessionId == null)
            {
                return LockdownErrorCode.Success;
            }
            NSDictionary request = new NSDictionary();
            request.Add("SessionID", this.sessionId);
            this.sessionId = null;
            NSDictionary reply;
            return this.Request("StopSession", request, out reply);
        }

        /// <summary>
        ///     Asks lockdownd to start a service (in a session); the escrow bag of the pair record goes along when asked.
        /// </summary>
        public LockdownErrorCode StartService(string serviceName, bool withEscrowBag, out int port, out bool enableSsl)
        {
            port = 0;
            enableSsl = false;
            NSDictionary request = new NSDictionary();
            request.Add("Service", serviceName);
            if (withEscrowBag && this.pairRecord != null && this.pairRecord.EscrowBag != null)
            {
                request.Add("EscrowBag", this.pairRecord.EscrowBag);
            }
            NSDictionary reply;
            LockdownErrorCode code = this.Request("StartService", request, out reply);
            if (code != LockdownErrorCode.Success)
            {
                return code;
            }
            port = reply.TryGetValue("Port", 0);
            enableSsl = reply.TryGetValue("EnableServiceSSL", false);
            return port > 0 ? LockdownErrorCode.Success : LockdownErrorCode.InvalidResponse;
        }

        public LockdownErrorCode EnterRecovery()
        {
            NSDictionary reply;
            return this.Request("EnterRecovery", new NSDictionary(), out reply);
        }

        internal void Close()
        {
            ServiceSocket s = this.socket;
            if (s != null)
            {
                if (this.sessionId != null)
                {
                    this.StopSession();
                }
                this.socket = null;
                s.Close();
            }
        }

        private string Udid
        {
            get
            {
                if (this.udid == null)
                {
                    AMDeviceId id = DeviceListener.Devices.FindDevice(this.deviceId);
                    if (id != null)
                    {
                        this.udid = id.UDID;
                    }
                    else
                    {
                        object value;
                        if (this.GetValue(null, "UniqueDeviceID", out value) == LockdownErrorCode.Success)
                        {
                            this.udid = value as string;
                        }
                    }
                }
                return this.udid;
            }
        }

        private PairRecordData ReadPairRecord()
        {
            string udid = this.Udid;
            if (udid == null)
            {
                return null;
            }
            try
            {
                return UserPref.ReadPairRecord(udid);
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[Lockdown] bad pair record: ", ex);
                return null;
            }
        }

        private LockdownErrorCode Request(string requestName, NSDictionary request, out NSDictionary reply)
        {
            reply = null;
            ServiceSocket s = this.socket;
            if (s == null)
            {
                return LockdownErrorCode.MuxConnect;
            }
            request["Label"] = Label;
            request["Request"] = requestName;
            if (!s.SendPlist(request, NSPropertyListFormat.Xml))
            {
                return LockdownErrorCode.Write;
            }
            NSPropertyList plist = s.ReceivePlist();
            if (plist == null || plist.ContectType != NSDataType.Dictionary)
            {
                return LockdownErrorCode.Read;
            }
            reply = plist.ContentDict;
            string error = reply.TryGetString("Error");
            if (!string.IsNullOrEmpty(error))
            {
                Loger.WriteLine(string.Format("[Lockdown] {0} failed: {1}", requestName, error), LogLevel.Info);
                return ToErrorCode(error);
            }
            if (string.Equals(reply.TryGetString("Result"), "Failure", StringComparison.Ordinal))
            {
                return LockdownErrorCode.Undefined;
            }
            return LockdownErrorCode.Success;
        }

        private static LockdownErrorCode ToErrorCode(string error)
        {
            switch (error)
            {
                case "PairingProhibitedOverThisConnection":
                    return LockdownErrorCode.PairingProhibited;
                case "InvalidRequest":
                case "InvalidMessage":
                    return LockdownErrorCode.InvalidArgument;
            }
            LockdownErrorCode code;
            if (Enum.TryParse(error, false, out code) && !int.TryParse(error, out _))
            {
                return code;
            }
            return LockdownErrorCode.Undefined;
        }
    }
}
