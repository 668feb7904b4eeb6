using System;
using System.Collections.Generic;
using ZALRELIN.Common;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.Connection
{
    /// <summary>
    /// The base of a connection to one USB device: its status, the events it holds back
    /// while it works on the device, and the steps a host runs on it.
    /// </summary>
    public abstract class USBDeviceConnection : IDisposable
    {
        // How long waiting for a connection (trust, unlock) may take.
        private const int ConnectTimeout = 120000;
        // How long fixing an offline device waits for the device to be reported again.
        private const int FixOfflineTimeout = 10000;
        // The pause that lets the stopped device listener finish before it is started again.
        private const int ListenerRestartDelay = 1000;
        // What USB 2.0 bulk transfers to an iOS device reach in practice.
        private const double UsbTransferRate = 20d * 1024 * 1024;

        private readonly object syncObject = new object();
        private readonly USBDeviceBaseInfo deviceInfo;
        private readonly List<PreventingEvents> preventings = new List<PreventingEvents>();
        private DeviceConnectionStatus status = DeviceConnectionStatus.NotConnected;
        private DeviceConnectionStatus? pendingStatus;
        private DeviceConnectionTipStatus tipStatus;
        private DeviceShutdownKind? shutdownKind;
        private bool disposed;

        protected USBDeviceConnection(USBDeviceBaseInfo baseInfo)
        {
            if (baseInfo == null)
            {
                throw new ArgumentNullException("baseInfo");
            }

            this.deviceInfo = baseInfo;
        }

        #region Properties

        protected USBDeviceBaseInfo DeviceInfo
        {
            get { return this.deviceInfo; }
        }

        protected DeviceConnectionMode Mode
        {
            get { return DeviceConnectionMode.Normal; }
        }

        /// <summary>
        /// The status of the connection. A status whose event is being prevented is held back
        /// until the preventing ends.
        /// </summary>
        public DeviceConnectionStatus Status
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.status;
                }
            }
            set
            {
                lock (this.syncObject)
                {
                    if ((this.Preventing & EventOf(value)) != 0)
                    {
                        Loger.WriteLine("[USBDeviceConnection] status held back: " + value, LogLevel.Debug);
                        this.pendingStatus = value;
                        return;
                    }

                    this.pendingStatus = null;
                    this.SetStatus(value);
                }
            }
        }

        public DeviceConnectionTipStatus TipStatus
        {
            get
            {
                lock (this.syncObject)
                {
                    return this.tipStatus;
                }
            }
        }

        protected bool IsOnline
        {
            get { return this.Status != DeviceConnectionStatus.NotConnected; }
        }

        public virtual double ReadTransferRate
        {
            get { return UsbTransferRate; }
        }

        public virtual double WriteTransferRate
        {
            get { return UsbTransferRate; }
        }

        private PreventingEvents Preventing
        {
            get
            {
                PreventingEvents events = 0;
                foreach (PreventingEvents item in this.preventings)
                {
                    events |= item;
                }
                return events;
            }
        }

        #endregion

        #region Host steps

        public bool WaitReady(IAsyncTaskExecution task, WaitReadyState expectState, IntPtr wndOwner, ConnectionOptions options)
        {
            return this.DoWaitReady(task, expectState, wndOwner, options);
        }

        public bool DisConnect(IAsyncTaskExecution task, object userState)
        {
            return this.DoDisConnect(task, userState);
        }

        public bool Eject(IAsyncTaskExecution task, EjectDeviceOptions options)
        {
            return this.DoEject(task, options);
        }

        public bool Shutdown(IAsyncTaskExecution task, DeviceShutdownKind kind)
        {
            return this.DoShutdown(task, kind);
        }

        public bool RetryAuth(IAsyncTaskExecution task, object userState)
        {
            return this.DoRetryAuth(task, userState);
        }

        #endregion

        #region Overridables

        public abstract DeviceConnectPrepareStatus ConnectPrepareCheck();

        protected abstract bool DoWaitReady(IAsyncTaskExecution task, WaitReadyState expectState, IntPtr wndOwner, ConnectionOptions options);

        /// <summary>
        /// Called once a driver was installed for the device: waits until the install has settled.
        /// </summary>
        public virtual bool DriverInitialize(IAsyncTaskExecution parentTask, bool installSuccess)
        {
            Loger.WriteLine("[USBDeviceConnection] driver initialize, install success: " + installSuccess, LogLevel.Write);
            return installSuccess && this.WaitDriverInstallDone(parentTask, -1);
        }

        protected virtual bool Initialize(IAsyncTaskExecution parentTask)
        {
            return true;
        }

        protected virtual void OnConnectTaskStepChanged(object sender, IAsyncTaskStepEventArgs e)
        {
            Loger.WriteLine("[USBDeviceConnection] connect step " + e.Value + ": " + e.Status, LogLevel.Debug);

            if (e.Status == TaskCompletedStatus.Successful && e.Value is ConnectionStep && (ConnectionStep)e.Value == ConnectionStep.Complete)
            {
                lock (this.syncObject)
                {
                    this.tipStatus = DeviceConnectionTipStatus.Authorized;
                }
            }
        }

        protected virtual bool DoRetryAuth(IAsyncTaskExecution task, object userState)
        {
            Loger.WriteLine("[USBDeviceConnection] this device has no authorization to retry.", LogLevel.Write);
            return false;
        }

        protected virtual bool DoDisConnect(IAsyncTaskExecution task, object userState)
        {
            this.Status = DeviceConnectionStatus.NotConnected;
            return true;
        }

        protected virtual bool DoEject(IAsyncTaskExecution task, EjectDeviceOptions options)
        {
            Loger.WriteLine("[USBDeviceConnection] eject " + this.deviceInfo.PSN + ": " + options, LogLevel.Write);
            return this.DoDisConnect(task, null);
        }

        protected virtual bool DoShutdown(IAsyncTaskExecution task, DeviceShutdownKind kind)
        {
            Loger.WriteLine("[USBDeviceConnection] this device cannot be shut down: " + kind, LogLevel.Write);
            return false;
        }

        #endregion

        #region Offline and driver

        /// <summary>
        /// Brings an offline device back: listens to usbmuxd anew, so that it reports the device
        /// again, and waits for the device.
        /// </summary>
        protected bool DoFixOffline(IAsyncTaskExecution task, bool blockEvents)
        {
            Loger.WriteLine("[USBDeviceConnection] fix offline " + this.deviceInfo.PSN, LogLevel.Write);

            if (blockEvents)
            {
                this.BeginPreventEvents(PreventingEvents.All);
            }

            bool result = false;
            try
            {
                DeviceListener.Stop();
                task.Sleep(ListenerRestartDelay);
                if (task.CanContinue && DeviceListener.Start(task))
                {
                    IAsyncTask waitTask = DeviceListener.AddWait(this.deviceInfo.PSN, null, null);
                    try
                    {
                        result = task.WaitTaskDone(waitTask, FixOfflineTimeout);
                    }
                    finally
                    {
                        ((IDisposable)waitTask).Dispose();
                    }
                }
            }
            finally
            {
                if (blockEvents)
                {
                    this.EndPreventEvents(true);
                }
            }

            Loger.WriteLine("[USBDeviceConnection] fix offline result: " + result, LogLevel.Write);
            return result;
        }

        protected IAsyncTask GetFixOfflineTask(bool blockEvents)
        {
            return AsyncTask.NewTask<bool>("FixOffline", (task, block) => this.DoFixOffline(task, block), blockEvents, null, null);
        }

        /// <summary>
        /// Waits until the host has no driver install pending for the device; a negative timeout waits without limit.
        /// </summary>
        protected bool WaitDriverInstallDone(IAsyncTaskExecution task, int timeout)
        {
            int started = Environment.TickCount;
            while (DeviceHelper.IsPendingInstallEvents(this.deviceInfo.Id, 500))
            {
                if (!task.CanContinue)
                {
                    return false;
                }

                if (timeout >= 0 && Environment.TickCount - started > timeout)
                {
                    Loger.WriteLine("[USBDeviceConnection] driver install not done in time.", LogLevel.Warning);
                    return false;
                }

                task.Sleep(10);
            }

            return true;
        }

        public bool CheckIsTimeout(int workingTime, ConnectionOptions options)
        {
            return workingTime >= ConnectTimeout;
        }

        #endregion

        #region Events

        public void BeginPreventEvents(PreventingEvents events)
        {
            lock (this.syncObject)
            {
                this.preventings.Add(events);
            }
        }

        /// <summary>
        /// Ends the latest BeginPreventEvents. A status held back that is no longer prevented is set
        /// when raisePending is true and dropped otherwise.
        /// </summary>
        public void EndPreventEvents(bool raisePending)
        {
            lock (this.syncObject)
            {
                if (this.preventings.Count > 0)
                {
                    this.preventings.RemoveAt(this.preventings.Count - 1);
                }

                if (this.pendingStatus.HasValue && (this.Preventing & EventOf(this.pendingStatus.Value)) == 0)
                {
                    if (raisePending)
                    {
                        this.SetStatus(this.pendingStatus.Value);
                    }
                    this.pendingStatus = null;
                }
            }
        }

        /// <summary>
        /// The device is there again: a disconnection still held back did not last.
        /// </summary>
        protected void OnPlugged()
        {
            lock (this.syncObject)
            {
                if (this.pendingStatus == DeviceConnectionStatus.NotConnected)
                {
                    this.pendingStatus = null;
                }
            }

            Loger.WriteLine("[USBDeviceConnection] plugged: " + this.deviceInfo.PSN, LogLevel.Info);
        }

        protected void OnDisConnected(EventArgs e)
        {
            DeviceShutdownKind? kind;
            lock (this.syncObject)
            {
                kind = this.shutdownKind;
                this.shutdownKind = null;
            }

            Loger.WriteLine("[USBDeviceConnection] disconnected: " + this.deviceInfo.PSN + (kind.HasValue ? " after " + kind.Value : string.Empty), LogLevel.Info);
        }

        /// <summary>
        /// A shutdown task starts: it may go on only when the shutdown was recorded for this connection.
        /// </summary>
        protected bool OnShutdowning(DeviceShutdownKind kind)
        {
            lock (this.syncObject)
            {
                return !this.disposed && this.shutdownKind == kind;
            }
        }

        /// <summary>
        /// Records a shutdown unless offline events are being prevented, since the device going away
        /// would then go unnoticed.
        /// </summary>
        protected bool CheckAndRecordRebootNotPreventing(DeviceShutdownKind kind)
        {
            lock (this.syncObject)
            {
                if ((this.Preventing & PreventingEvents.OffLine) != 0)
                {
                    Loger.WriteLine("[USBDeviceConnection] " + kind + " refused while offline events are prevented.", LogLevel.Warning);
                    return false;
                }

                this.shutdownKind = kind;
                return true;
            }
        }

        private static PreventingEvents EventOf(DeviceConnectionStatus status)
        {
            switch (status)
            {
                case DeviceConnectionStatus.NotConnected:
                    return PreventingEvents.OffLine;
                case DeviceConnectionStatus.Unknown:
                    return PreventingEvents.Unknown | PreventingEvents.ReplugNeed;
                case DeviceConnectionStatus.PasswordProtected:
                    return PreventingEvents.PasswordProtected;
                case DeviceConnectionStatus.NeedAuth:
                case DeviceConnectionStatus.UserDeniedPairing:
                    return PreventingEvents.AuthNeed;
                default:
                    return 0;
            }
        }

        private void SetStatus(DeviceConnectionStatus value)
        {
            if (this.status != value)
            {
                Loger.WriteLine("[USBDeviceConnection] status " + this.status + " -> " + value, LogLevel.Info);
                this.status = value;
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            lock (this.syncObject)
            {
                this.disposed = true;
                this.preventings.Clear();
                this.pendingStatus = null;
            }
        }

        #endregion
    }
}
