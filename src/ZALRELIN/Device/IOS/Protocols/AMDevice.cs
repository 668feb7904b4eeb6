namespace ZALRELIN.Device.IOS.Protocols
{
    using System;
    using System.Collections.Generic;
    using ZALRELIN.Common;
    using ZALRELIN.Device.IOS.Models;
    using ZALRELIN.Serialization;

    /// <summary>
    ///     An iOS device by its serial number (PSN or UDID): follows DeviceListener's Attached/Detached events
    ///     and reaches the device's lockdownd and services through usbmuxd.
    /// </summary>
    public class AMDevice : IDisposable
    {
        private const string DiagnosticsRelayService = "com.apple.mobile.diagnostics_relay";

        private readonly string psn;
        private readonly object syncObject = new object();
        private readonly AMDeviceInfo info;
        private readonly Dictionary<AMDeviceSchedulerKey, AsyncTask> tasks = new Dictionary<AMDeviceSchedulerKey, AsyncTask>();
        private readonly Dictionary<AMDeviceResKey, object> resLocks = new Dictionary<AMDeviceResKey, object>();
        private AMDeviceId deviceId;
        private string udid;
        private bool arrived;
        private AFCFileService fileService;
        private bool disposed;

        public AMDevice(string psn)
        {
            this.psn = psn;
            this.udid = psn;
            this.info = new AMDeviceInfo(this);
            DeviceListener.Attached += this.OnAttached;
            DeviceListener.Detached += this.OnDetached;

            AMDeviceId id = DeviceListener.Devices.FindDevice(psn);
            if (id != null && id.IsArrived)
            {
                this.Bind(id);
            }
        }

        public event DeviceArriveEventHandler Arrived;

        public AMDeviceInfo Info
        {
            get { return this.info; }
        }

        public string UDID
        {
            get { return this.udid; }
        }

        public string PSN
        {
            get { return this.psn; }
        }

        /// <summary>
        ///     The usbmuxd device id, 0 while the device is not attached.
        /// </summary>
        public int Id
        {
            get
            {
                AMDeviceId id = this.deviceId;
                return id != null ? id.Id : 0;
            }
        }

        public bool IsArrived
        {
            get
            {
                AMDeviceId id = this.deviceId;
                return this.arrived && id != null && id.IsArrived;
            }
        }

        /// <summary>
        ///     A new lockdown connection; the caller disposes it.
        /// </summary>
        internal Session NewSession
        {
            get { return new Session(this.Id); }
        }

        /// <summary>
        ///     The device's AFC file service (com.apple.afc), started on first use.
        /// </summary>
        public AFCFileService FileService
        {
            get
            {
                lock (this.syncObject)
                {
                    if (this.fileService == null)
                    {
                        this.fileService = new AFCFileService(this);
                    }
                    return this.fileService;
                }
            }
        }

        /// <summary>
        ///     Restart, SoftReboot and Shutdown through com.apple.mobile.diagnostics_relay; Recovery through lockdownd.
        /// </summary>
        public bool Reboot(ZALRELIN.Device.DeviceShutdownKind kind)
        {
            if (!this.IsArrived)
            {
                return false;
            }
            if (kind == DeviceShutdownKind.Recovery)
            {
                using (Session session = this.NewSession)
                {
                    session.Client.StartSession();
                    return session.Client.EnterRecovery() == LockdownErrorCode.Success;
                }
            }

            using (Service service = new Service(this, DiagnosticsRelayService))
            {
                if (!service.Start())
                {
                    return false;
                }
                NSDictionary request = new NSDictionary();
                request.Add("Request", kind == DeviceShutdownKind.Shutdown ? "Shutdown" : "Restart");
                request.Add("WaitForDisconnect", true);
                request.Add("DisplayPass", false);
                request.Add("DisplayFail", false);
                NSDictionary reply;
                bool success = service.SendPacket(PListHelper.ToPlist(request))
                    && service.ReceivePacket(out reply, 30000)
                    && reply.TryGetString("Status") == "Success";

                NSDictionary goodbye = new NSDictionary();
                goodbye.Add("Request", "Goodbye");
                if (service.SendPacket(PListHelper.ToPlist(goodbye)))
                {
                    service.ReceivePacket(out reply, 5000);
                }
                Loger.WriteLine(string.Format("[AMDevice] {0} {1}: {2}", kind, this.udid, success), LogLevel.Info);
                return success;
            }
        }

        public bool HavePairedRecord()
        {
            try
            {
                return UserPref.ReadPairRecord(this.udid) != null;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[AMDevice] bad pair record: ", ex);
                return false;
            }
        }

        public LockdownErrorCode ValidatePair()
        {
            if (!this.IsArrived)
            {
                return LockdownErrorCode.DeviceDisconnected;
            }
            using (Session session = this.NewSession)
            {
                return session.Client.ValidatePair();
            }
        }

        /// <summary>
        ///     Closes the device's open connections (the file service).
        /// </summary>
        public void DisConnect()
        {
            AFCFileService service;
            lock (this.syncObject)
            {
                service = this.fileService;
            }
            if (service != null)
            {
                service.Stop();
            }
        }

        /// <summary>
        ///     The device refused the escrow bag: drop it from the pair record.
        /// </summary>
        public void InvalidEscrowBag()
        {
            try
            {
                PairRecordData record = UserPref.ReadPairRecord(this.udid);
                if (record != null && record.EscrowBag != null)
                {
                    record.EscrowBag = null;
                    UserPref.SavePairRecord(this.udid, record);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[AMDevice] drop escrow bag failed: ", ex);
            }
        }

        /// <summary>
        ///     The device does not know the host id: the pair record is of no use any more.
        /// </summary>
        public void InvalidHostID()
        {
            UserPref.DeletePairRecord(this.udid);
            this.info.MakeDirted();
        }

        /// <summary>
        ///     Unpairs on the device when it is attached, and deletes the pair record.
        /// </summary>
        public void Unpair()
        {
            if (this.IsArrived)
            {
                using (Session session = this.NewSession)
                {
                    session.Client.Unpair();
                }
            }
            UserPref.DeletePairRecord(this.udid);
            this.info.MakeDirted();
        }

        /// <summary>
        ///     Takes the device as gone until usbmuxd attaches it again.
        /// </summary>
        public void SetUnArrived()
        {
            bool changed;
            lock (this.syncObject)
            {
                changed = this.arrived;
                this.arrived = false;
            }
            if (changed)
            {
                this.DisConnect();
                this.OnArrived(false);
            }
        }

        /// <summary>
        ///     Registers the running task of a kind; it is cancelled when this object is disposed.
        /// </summary>
        public void AddTask(AMDeviceSchedulerKey key, AsyncTask task)
        {
            lock (this.syncObject)
            {
                this.tasks[key] = task;
            }
        }

        /// <summary>
        ///     The lock object that serializes work on one kind of the device's data.
        /// </summary>
        public object GetResLock(AMDeviceResKey key)
        {
            lock (this.syncObject)
            {
                object resLock;
                if (!this.resLocks.TryGetValue(key, out resLock))
                {
                    resLock = new object();
                    this.resLocks.Add(key, resLock);
                }
                return resLock;
            }
        }

        public void Dispose()
        {
            if (this.disposed)
            {
                return;
            }
            this.disposed = true;
            DeviceListener.Attached -= this.OnAttached;
            DeviceListener.Detached -= this.OnDetached;
            this.Unbind();
            this.CancelTasks();

            AFCFileService service;
            lock (this.syncObject)
            {
                service = this.fileService;
                this.fileService = null;
            }
            if (service != null)
            {
                service.Dispose();
            }
        }

        private void OnAttached(AMDeviceListChangeEventArgs e)
        {
            AMDeviceId id = e.Id;
            if (id == null || !(string.Equals(id.PSN, this.psn, StringComparison.OrdinalIgnoreCase)
                || string.Equals(id.UDID, this.psn, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            this.Bind(id);
            this.OnArrived(true);
        }

        private void OnDetached(AMDeviceListChangeEventArgs e)
        {
            if (e.Id == null || e.Id != this.deviceId)
            {
                return;
            }
            this.Unbind();
            this.DisConnect();
            this.OnArrived(false);
        }

        private void Bind(AMDeviceId id)
        {
            lock (this.syncObject)
            {
                if (this.deviceId != null)
                {
                    this.deviceId.PairChanged -= this.OnPairChanged;
                }
                this.deviceId = id;
                this.udid = id.UDID;
                this.arrived = true;
                id.PairChanged += this.OnPairChanged;
            }
            this.info.MakeDirted();
        }

        private void Unbind()
        {
            lock (this.syncObject)
            {
                if (this.deviceId != null)
                {
                    this.deviceId.PairChanged -= this.OnPairChanged;
                }
                this.deviceId = null;
                this.arrived = false;
            }
        }

        private void OnPairChanged(object sender, EventArgs e)
        {
            this.info.MakeDirted();
        }

        private void CancelTasks()
        {
            List<AsyncTask> running;
            lock (this.syncObject)
            {
                running = new List<AsyncTask>(this.tasks.Values);
                this.tasks.Clear();
            }
            foreach (AsyncTask task in running)
            {
                try
                {
                    task.Cancel();
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("[AMDevice] cancel task failed: ", ex);
                }
            }
        }

        private void OnArrived(bool isArrived)
        {
            DeviceArriveEventHandler h = this.Arrived;
            if (h != null)
            {
                h(this, new DeviceArriveEventArgs(isArrived));
            }
        }
    }
}
