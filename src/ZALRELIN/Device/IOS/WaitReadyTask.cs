/*
 * Runs as an asynchronous task that brings an iOS USB connection to a requested readiness level.
 * It sets connection status and step prompts along the way. OnWork drives the main retry loop.
 * WaitReady checks the pairing record, and for AllReady it also checks the escrow unlock by
 * starting the backup service, falling back to WaitPaired and DoPair. CheckAuthStatus maps each
 * lockdown code to a status, a prompt and a decision on whether DoPair should stop retrying. Every
 * wait is bounded by the task's CanContinue, the connection's timeout check or a fixed tick limit.
 * The fixedOffline flag is shared across the methods.
 */
using System;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS
{
    class WaitReadyTask : AsyncTask
    {
        private IOSUSBConnection connection;
        private AMDevice device;
        private WaitReadyState expectState;
        private ConnectionOptions options;
        /// <summary>
        /// Cleared at the start of each OnWork run. Once DoFixOffline succeeds it stays true, so
        /// later ServiceLimit or MuxConnect codes do not try the fix again; a failed fix leaves it
        /// false, so the next such code retries.
        /// </summary>
        private bool fixedOffline;

        public WaitReadyTask(IOSUSBConnection connection, WaitReadyState expectState, ConnectionOptions options)
        {
            this.connection = connection;
            this.device = connection.BaseDevice;
            this.expectState = expectState;
            this.options = options;
        }

        /// <summary>
        /// Exists succeeds at once without any device call. The other three states share the
        /// pairing loop, and any other state returns false. Exceptions from CheckEscrow are not
        /// caught on this path, so they leave OnWork.
        /// </summary>
        protected override bool OnWork(object workUserState)
        {
            bool ret = false;
            Loger.WriteLine("WaitReadyTask start");
            if (CanContinue)
            {
                switch (this.expectState)
                {
                    case WaitReadyState.Exists:
                        ret = true;
                        Loger.WriteLine("WaitReadyState Exists");
                        break;
                    case WaitReadyState.AllReady:
                    case WaitReadyState.Paired:
                    case WaitReadyState.WaitMtpReady:
                        Loger.WriteLine("WaitReadyState AllReady");
                        this.connection.Status = DeviceConnectionStatus.Initializing;
                        fixedOffline = false;
                        ret = false;
                        // The loop retries WaitReady with no delay of its own; the waits inside
                        // WaitReady pace it. It exits on cancellation, device removal or timeout,
                        // and it gives up early only on UserDeniedPairing or Read.
                        while (!ret)
                        {
                            if (!this.CanContinue)
                            {
                                Loger.WriteLine("Can not Continue");
                                break;
                            }
                            if (!this.device.IsArrived)
                            {
                                Loger.WriteLine("device not  arrive");
                                break;
                            }
                            if (connection.CheckIsTimeout(this.WorkingTime, options))
                            {
                                Loger.WriteLine("connection.CheckIsTimeout");
                                break;
                            }
                            Loger.WriteLine("Before WaitReady");
                            bool firstPaired;
                            var code = WaitReady(this, this.expectState, out firstPaired);
                            ret = (code == LockdownErrorCode.Success);
                            if (ret)
                            {
                                connection.Status = DeviceConnectionStatus.Ready;
                                OnStepChanging("Ready", TaskStep.Confirm);
                                // firstPaired is false when pairing had to be completed in this
                                // pass. In that case the arrival wait is registered before
                                // FixFirstPaired watches the device go away, and a false result
                                // from that wait keeps the loop going.
                                if (!firstPaired)
                                {
                                    var waitArriveTask = DeviceListener.AddWait(device.PSN, null, null);
                                    using ((IDisposable)waitArriveTask)
                                    {
                                        ret = FixFirstPaired(this, waitArriveTask, options);
                                    }
                                }
                            }
                            else if (code == LockdownErrorCode.UserDeniedPairing || code == LockdownErrorCode.Read)
                            {
                                break;
                            }
                        }
                        // Status and the Ready step are set again because this point is reached
                        // only with ret true.
                        if (ret)
                        {
                            connection.Status = DeviceConnectionStatus.Ready;
                            OnStepChanging("Ready", TaskStep.Confirm);
                            connection.UpdateDeviceInfo(this);
                            // Readiness also depends on InitMiniTunesVersion, so a failure there
                            // makes the whole task return false.
                            ret = connection.InitMiniTunesVersion();
                        }
                        // Only WaitMtpReady also requires the portable-device node to be started.
                        if (ret && this.expectState == WaitReadyState.WaitMtpReady)
                        {
                            Loger.WriteLine("WaitReadyState WaitMtpReady");
                            ret = WaitMtpReady();
                        }
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Waits only on devices whose major version is 7. It first polls once a second for up to
        /// 10 s for the device to leave, then waits up to 20 s for it to arrive again, then pauses
        /// 1 s. Other versions return true straight away. The listed connection events are held
        /// back for the whole wait and released in finally, even if an exception occurs.
        /// </summary>
        private bool FixFirstPaired(IAsyncTaskExecution task, IAsyncTask waitArriveTask, ConnectionOptions options)
        {
            bool ret = true;
            connection.BeginPreventEvents(PreventingEvents.OffLine | PreventingEvents.Unknown
                | PreventingEvents.PasswordProtected | PreventingEvents.AuthNeed | PreventingEvents.ReplugNeed);
            try
            {
                if (this.device.Info.ProductVersion.Major == 7)
                {
                    var startedTime = Environment.TickCount;
                    // Subtracting two TickCount values stays correct across the int wrap. For
                    // example, a start of int.MaxValue - 500 and a current value of int.MinValue +
                    // 499 give a difference of 1000.
                    while (device.IsArrived && (Environment.TickCount - startedTime < 10000))
                    {
                        task.Sleep(1000);
                    }
                    //Lockdownd Service has been restarted, Wait...
                    ret = task.WaitTaskDone(waitArriveTask, 20000, 0);
                    if (ret)
                    {
                        task.Sleep(1000);
                    }
                }
            }
            finally
            {
                connection.EndPreventEvents(true);
            }
            return ret;
        }

        /// <summary>
        /// Returns Undefined if the task is cancelled before or after the record check. Otherwise
        /// it returns the code from the checks below, and any non-Success code ends in WaitPaired.
        /// </summary>
        private LockdownErrorCode WaitReady(IAsyncTaskExecution task, WaitReadyState expectState, out bool firstPaired)
        {
            Loger.WriteLine("Start WaitReady");
            LockdownErrorCode errorCode = LockdownErrorCode.Undefined;
            firstPaired = false;

            if (task.IsCancelled)
            {
                return errorCode;
            }
            Loger.WriteLine("Before HavePairedRecord");
            if (device.HavePairedRecord())
            {
                Loger.WriteLine("After HavePairedRecord");
                errorCode = LockdownErrorCode.Success;
                // Below major version 7 the pairing is validated, and a Read result counts as
                // paired.
                if (device.Info.ProductVersion.Major < 7)
                {
                    errorCode = device.ValidatePair();
                    if (errorCode == LockdownErrorCode.Read)
                    {
                        errorCode = LockdownErrorCode.Success;
                    }
                }
            }
            else
            {
                Loger.WriteLine("Before CheckEscrow");
                // Without a pairing record the escrow check decides the code, and the device is
                // disconnected afterwards.
                errorCode = CheckEscrow(task);
                device.DisConnect();
                Loger.WriteLine("After CheckEscrow: " + errorCode);
            }

            

            if (task.IsCancelled)
            {
                return errorCode;
            }

            // Only AllReady goes on to check the escrow unlock. Paired and WaitMtpReady stop at
            // the pairing result.
            firstPaired = (errorCode == LockdownErrorCode.Success);
            if (firstPaired && expectState == WaitReadyState.AllReady)
            {
                errorCode = CheckEscrow(task);
                switch (errorCode)
                {
                    case LockdownErrorCode.Success:
                    case LockdownErrorCode.SessionActive:
                        break;
                    case LockdownErrorCode.PasswordProtected:
                    case LockdownErrorCode.EscrowLocked:
                        connection.Status = DeviceConnectionStatus.PasswordProtected;
                        if (connection.TipStatus != DeviceConnectionTipStatus.UnlockIgnored)
                        {
                            task.OnStepChanging("NeedUnlock", TaskStep.Unlock);
                        }
                        // Polls until the device reports Success or SessionInactive, or until the
                        // task stops.
                        errorCode = WaitUnlockEscrow(task, expectState, -1);
                        break;
                    case LockdownErrorCode.ServiceLimit:
                        if (!fixedOffline)
                        {
                            fixedOffline = connection.DoFixOffline(task, true);
                            if (!fixedOffline)
                            {
                                connection.Status = DeviceConnectionStatus.Unknown;
                                if (connection.TipStatus != DeviceConnectionTipStatus.Occupied)
                                {
                                    task.OnStepChanging("NeedReplug", TaskStep.Replug);
                                }
                            }
                        }
                        // The code stays ServiceLimit, so the block below still sends it through
                        // CheckAuthStatus and WaitPaired.
                        break;
                    case LockdownErrorCode.EscrowFailure:
                        device.InvalidEscrowBag();                        
                        // Resetting to Undefined sends the flow into WaitPaired; CheckAuthStatus
                        // takes its default branch for this code and does nothing.
                        errorCode = LockdownErrorCode.Undefined;
                        break;
                    case LockdownErrorCode.SessionInactive:
                    case LockdownErrorCode.InvalidHostID:
                    case LockdownErrorCode.MissingHostID:
                    case LockdownErrorCode.InvalidPairRecord:
                        device.Unpair();
                        break;
                }
            }
            // For example, if no pairing record exists and CheckEscrow returns MissingPairRecord,
            // firstPaired is false and CheckAuthStatus is skipped, because WaitPaired's own calls
            // will set the NeedAuth prompt.
            if (errorCode != LockdownErrorCode.Success)
            {
                if (errorCode != LockdownErrorCode.MissingPairRecord)
                {
                    CheckAuthStatus(task, errorCode);
                }
                Loger.WriteLine("Before WaitPaired");
                errorCode = WaitPaired(task, expectState, -1);
                Loger.WriteLine("After WaitPaired");
            }
            return errorCode;
        }

        /// <summary>
        /// Opens and disposes a backup service session only to read the lockdown code that starting
        /// it returns. Exceptions are logged and rethrown.
        /// </summary>
        private LockdownErrorCode CheckEscrow(IAsyncTaskExecution task)
        {
            var errorCode = LockdownErrorCode.Undefined;
            try
            {
                using (var service = new Service(device, BackupService.ServiceName))
                {
                    errorCode = service.StartInternal(true, false, false);
                }
            }
            catch (Exception ex)
            {
                Loger.Write("Check device unlock error: ", ex);
                throw;
            }
            return errorCode;
        }

        /// <summary>
        /// Polls every 250 ms and repeats the unlock prompt while the device reports
        /// PasswordProtected. It does not stop on any code other than Success or SessionInactive,
        /// or on cancellation or timeout.
        /// </summary>
        private LockdownErrorCode WaitUnlockEscrow(IAsyncTaskExecution task, WaitReadyState expectState, int timeout)
        {
            LockdownErrorCode errorCode = LockdownErrorCode.Undefined;
            while (errorCode != LockdownErrorCode.Success && errorCode != LockdownErrorCode.SessionInactive
                && task.CanContinue && !connection.CheckIsTimeout(task.WorkingTime, options))
            {
                errorCode = CheckEscrow(task);
                if (errorCode == LockdownErrorCode.PasswordProtected)
                {
                    connection.Status = DeviceConnectionStatus.PasswordProtected;
                    if (connection.TipStatus != DeviceConnectionTipStatus.UnlockIgnored)
                    {
                        task.OnStepChanging("NeedUnlock", TaskStep.Unlock);
                    }
                }
                task.Sleep(250);
            }
            return errorCode;
        }

        /// <summary>
        /// Stops only on Success or UserDeniedPairing. A PairingProhibited result ends one DoPair
        /// call, but this loop then calls DoPair again. Exceptions are logged and the pairing is
        /// retried.
        /// </summary>
        private LockdownErrorCode WaitPaired(IAsyncTaskExecution task, WaitReadyState expectState, int timeout)
        {
            LockdownErrorCode errorCode = LockdownErrorCode.Undefined;
            while (errorCode != LockdownErrorCode.Success && errorCode != LockdownErrorCode.UserDeniedPairing
                && task.CanContinue && !connection.CheckIsTimeout(task.WorkingTime, options))
            {
                try
                {
                    errorCode = DoPair(task, expectState);
                }
                catch (Exception ex)
                {
                    Loger.Write(ex);
                }
            }
            return errorCode;
        }

        /// <summary>
        /// If the device is absent, this sleeps 10 ms and returns Undefined, so WaitPaired polls at
        /// about that rate. Otherwise it keeps one session open and calls Pair every 250 ms until
        /// CheckAuthStatus returns true.
        /// </summary>
        private LockdownErrorCode DoPair(IAsyncTaskExecution task, WaitReadyState expectState)
        {
            Loger.WriteLine("Start DoPair", LogLevel.Debug);
            LockdownErrorCode ret = LockdownErrorCode.Undefined;
            if (device.IsArrived)
            {
                using (var session = new Session(device.Id))
                {
                    while (ret != LockdownErrorCode.Success && task.CanContinue
                                                            && !connection.CheckIsTimeout(task.WorkingTime, options))
                    {
                        ret = session.Client.Pair();
                        if (CheckAuthStatus(task, ret))
                        {
                            Loger.WriteLine("End DoPair CheckAuthStatus OK", LogLevel.Debug);
                            return ret;
                        }
                        task.Sleep(250);
                    }
                }
            }
            else
            {
                task.Sleep(10);
            }
            Loger.WriteLine("End DoPair", LogLevel.Debug);
            return ret;
        }

        /// <summary>
        /// A return of true tells DoPair to stop retrying with the current code. Codes that return
        /// false mean the user still has to act, such as unlocking or confirming trust, so Pair is
        /// tried again.
        /// </summary>
        private bool CheckAuthStatus(IAsyncTaskExecution task, LockdownErrorCode errorCode)
        {
            bool ret = false;
            switch (errorCode)
            {
                case LockdownErrorCode.Success:
                    // A successful pairing marks the cached device info for refresh.
                    device.Info.MakeDirted();
                    ret = true;
                    break;
                case LockdownErrorCode.UserDeniedPairing:
                case LockdownErrorCode.PairingProhibited:
                    connection.Status = DeviceConnectionStatus.UserDeniedPairing;
                    task.OnStepChanging("UserDeniedAuth", TaskStep.Auth);
                    ret = true;
                    break;
                case LockdownErrorCode.Read:
                    // On major version 11 and later a Read failure is treated as a locked device.
                    // Either way DoPair stops.
                    if (device.Info.ProductVersion.Major >= 11)
                    {
                        connection.Status = DeviceConnectionStatus.PasswordProtected;
                        if (connection.TipStatus != DeviceConnectionTipStatus.UnlockIgnored)
                        {
                            task.OnStepChanging("NeedUnlock", TaskStep.Unlock);
                        }
                    }
                    ret = true;
                    break;
                case LockdownErrorCode.Write:
                case LockdownErrorCode.SetProhibited:
                case LockdownErrorCode.RemoveProhibited:
                case LockdownErrorCode.ServiceProhibited:
                    // These codes pause 1 s before DoPair returns, so WaitPaired does not retry
                    // them at once.
                    Sleep(1000);
                    ret = true;
                    break;
                case LockdownErrorCode.PasswordProtected:
                case LockdownErrorCode.EscrowLocked:
                    connection.Status = DeviceConnectionStatus.PasswordProtected;
                    if (connection.TipStatus != DeviceConnectionTipStatus.UnlockIgnored)
                    {
                        task.OnStepChanging("NeedUnlock", TaskStep.Unlock);
                    }
                    break;
                case LockdownErrorCode.EscrowFailure:
                    device.InvalidEscrowBag();
                    // Each of these three branches does its own record cleanup first and then
                    // shows the same NeedAuth status and prompt as a pending trust dialog.
                    goto case LockdownErrorCode.PairingDialogResponsePending;
                case LockdownErrorCode.InvalidHostID:
                    device.InvalidHostID();
                    goto case LockdownErrorCode.PairingDialogResponsePending;
                case LockdownErrorCode.MissingHostID:
                case LockdownErrorCode.SessionInactive:
                case LockdownErrorCode.InvalidPairRecord:
                    device.Unpair();
                    goto case LockdownErrorCode.PairingDialogResponsePending;
                case LockdownErrorCode.MissingPairRecord:
                case LockdownErrorCode.PairingDialogResponsePending:
                    connection.Status = DeviceConnectionStatus.NeedAuth;
                    if (connection.TipStatus != DeviceConnectionTipStatus.AuthIgnored)
                    {
                        task.OnStepChanging("NeedAuth", TaskStep.Auth);
                    }
                    break;
                // The offline fix is tried only while fixedOffline is false. If it fails, the
                // status becomes Unknown and a replug is requested unless the connection's tip
                // status is Occupied.
                case LockdownErrorCode.MuxConnect:
                    if (!fixedOffline)
                    {
                        fixedOffline = connection.DoFixOffline(task, true);
                        if (!fixedOffline)
                        {
                            connection.Status = DeviceConnectionStatus.Unknown;
                            if (connection.TipStatus != DeviceConnectionTipStatus.Occupied)
                            {
                                task.OnStepChanging("NeedReplug", TaskStep.Replug);
                            }
                        }
                    }
                    ret = true;
                    break;
                default:
                    ret = true;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Succeeds at once if the WPD node is already started. Otherwise it waits for an unlock,
        /// pauses 200 ms and runs the offline fix. After that it polls the node every 500 ms for up
        /// to 60 s, stopping early if the task stops or the device leaves.
        /// </summary>
        private bool WaitMtpReady()
        {
            bool ret = false;
            if (CanContinue)
            {
                this.connection.DeviceInfo.DeviceNode.Refresh(true);
                IDeviceNodeInfo wpd = connection.DeviceInfo.DeviceNode.WpdNode;
                ret = wpd != null && wpd.Status == DeviceNodeStatus.Started;
                if (!ret && this.WaitUnlock())
                {
                    Sleep(200);
                    if (connection.DoFixOffline(this, true))
                    {
                        int startedTime = Environment.TickCount;
                        while (!ret && CanContinue && this.device.IsArrived && Environment.TickCount - startedTime < 60000)
                        {
                            connection.DeviceInfo.DeviceNode.Refresh(true);
                            wpd = connection.DeviceInfo.DeviceNode.WpdNode;
                            ret = wpd != null && wpd.Status == DeviceNodeStatus.Started;
                            if (!ret)
                            {
                                Sleep(500);
                            }
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Polls the device's PasswordProtected flag every 250 ms. If the unlock prompt returns
        /// false, and the prompt has not been ignored, the task is cancelled. When CanContinue
        /// turns false the last flag value is kept, so a device that is still locked gives false.
        /// </summary>
        private bool WaitUnlock()
        {
            bool passwordProtected = true;
            while (CanContinue && (passwordProtected = device.Info.PasswordProtected))
            {
                connection.Status = DeviceConnectionStatus.PasswordProtected;
                if (connection.TipStatus != DeviceConnectionTipStatus.UnlockIgnored &&
                    !OnStepChanging("NeedUnlock", TaskStep.Unlock))
                {
                    Cancel();
                    return false;
                }
                Sleep(250);
            }
            return !passwordProtected;
        }

        /// <summary>
        /// Exposes the connection's device info, not a copy held by the task.
        /// </summary>
        public USBDeviceBaseInfo DeviceInfo
        {
            get { return connection.DeviceInfo; }
        }
    }
}
