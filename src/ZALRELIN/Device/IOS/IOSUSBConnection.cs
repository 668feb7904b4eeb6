using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using ZALRELIN.Common;
using ZALRELIN.Device.Connection;
using ZALRELIN.Device.DFU;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.Interop;
using ZALRELIN.Device.IOS.iTunesBackup;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.Crypto;


namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// Represents a ios connection using usb.
    /// </summary>
    internal class IOSUSBConnection : USBDeviceConnection, IIOSDeviceConnection
    {
        public class ShutdownTask : AsyncTask
        {
            private IOSUSBConnection connection;
            private DeviceShutdownKind kind;
            public ShutdownTask(IOSUSBConnection connection, DeviceShutdownKind kind)
                : base()
            {
                this.connection = connection;
                this.kind = kind;
            }
            protected override bool OnWork(object workUserState)
            {
                bool bResutl = false;

                USBDeviceBaseInfo deviceInfo = this.connection.DeviceInfo;

                if (this.connection.OnShutdowning(this.kind))
                {
                    switch (deviceInfo.WorkingMode)
                    {
                        case DeviceWorkingMode.Normal:
                            AMDevice amdevice = this.connection.BaseDevice;
                            if (!amdevice.IsArrived)
                                return false;

                            switch (this.kind)
                            {
                                case DeviceShutdownKind.Restart:
                                case DeviceShutdownKind.Shutdown:

                                    bResutl = amdevice.Reboot(this.kind);
                                    if (bResutl)
                                        this.connection.DoEject(this, EjectDeviceOptions.Normal);

                                    if (this.kind == DeviceShutdownKind.Shutdown)
                                    {
                                        for (int i = 0; ; i++)
                                        {
                                            this.Sleep(500);
                                            if (this.IsCancelled || !amdevice.IsArrived)
                                                return bResutl && !this.IsCancelled;

                                            if (i > 60 * 2)
                                                return false;
                                        }
                                    }
                                    break;
                                case DeviceShutdownKind.Recovery:
                                    using (Session session = amdevice.NewSession)
                                    {
                                        bResutl = session.Client.EnterRecovery() == LockdownErrorCode.Success;
                                    }
                                    return bResutl;
                            }
                            break;
                        case DeviceWorkingMode.DFU:
                            throw new MobileInvalidOperationException("DFU mode cannt support shutdown.", 0);
                        case DeviceWorkingMode.Recovery:

                            if (this.kind == DeviceShutdownKind.Shutdown)
                            {
                                IUSBIOInterface ioInterface = AppleMobileDevice.OpenRecoveryModeDevice(this.connection.DeviceInfo.DeviceNode.DevicePath);
                                if (ioInterface != null)
                                {
                                    bResutl = AppleMobileDevice.AMRecoveryModeDeviceSetAutoBoot(ioInterface, true);

                                    if (bResutl)
                                        bResutl = AppleMobileDevice.AMRecoveryModeDeviceReboot(ioInterface);

                                    ioInterface.Close();
                                }
                            }


                            return bResutl;
                        case DeviceWorkingMode.ADB:
                            amdevice = this.connection.BaseDevice;
                            if (amdevice != null && amdevice.IsArrived)
                                amdevice.Reboot(this.kind);
                            return true;
                        default:
                            break;
                    }
                }
                else
                {
                    this.CancelAll();
                }

                return bResutl;
            }
        }
        private AMDevice device;

        public IOSUSBConnection(USBDeviceBaseInfo baseInfo)
            : base(baseInfo)
        {
            this.CheckWorkingMode(baseInfo);
            this.device = new AMDevice(baseInfo.PSN);
            this.device.Arrived += OnDeviceArrived;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.device.Dispose();
            }

            base.Dispose(disposing);
        }

        private void CheckWorkingMode(USBDeviceBaseInfo baseInfo)
        {
            DeviceNodeInfo node = baseInfo.DeviceNode;
            if (node != null)
            {
                switch (node.PID)
                {
                    case 0x1222:
                    case 0x1227:
                        baseInfo.WorkingMode = DeviceWorkingMode.DFU;
                        return;
                    case 0x1280:
                    case 0x1281:
                    case 0x1282:
                    case 0x1283:
                        baseInfo.WorkingMode = DeviceWorkingMode.Recovery;
                        return;
                    default:
                        baseInfo.WorkingMode = DeviceWorkingMode.Normal;
                        if (StringComparer.OrdinalIgnoreCase.Equals(baseInfo.PSN, new string('F', 40)))
                        {
                            baseInfo.WorkingMode = DeviceWorkingMode.ADB;
                        }
                        break;
                }
            }
        }

        private void OnDeviceArrived(object sender, DeviceArriveEventArgs e)
        {
            if (e.IsArrived)
            {
                this.OnPlugged();

                AMDeviceInfo ampd = this.device.Info;
                switch (base.DeviceInfo.WorkingMode)
                {
                    case DeviceWorkingMode.Normal:
                        if (ampd.LoadInfo())
                        {
                            this.UpdateDeviceInfo(null);
                        }
                        break;
                    case DeviceWorkingMode.ADB:
                        if (ampd.LoadInfo())
                        {
                            this.UpdateDeviceInfo(null);
                        }
                        break;
                }
            }
            else
            {
                if (this.IsOnline)
                {
                    this.Status = DeviceConnectionStatus.NotConnected;
                    this.OnDisConnected(EventArgs.Empty);
                }
            }
        }

        internal bool InitMiniTunesVersion()
        {
            return true;
        }

        public override DeviceConnectPrepareStatus ConnectPrepareCheck()
        {
            if (this.Mode == DeviceConnectionMode.Normal)
            {
                DeviceConnectPrepareStatus result = DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;
                USBDeviceBaseInfo deviceInfo = this.DeviceInfo;
                DeviceNodeInfo node = deviceInfo.DeviceNode;
                if (OSUtils.IsWindows)
                {
                    switch (deviceInfo.WorkingMode)
                    {
                        case DeviceWorkingMode.Normal:
                            {
                                IDeviceNodeInfo supportNode = deviceInfo.FindExpectInterface();
                                if (node != null && IsDeviceNodeDriverOK(node)
                                     && supportNode != null && IsDeviceNodeDriverOK(supportNode))
                                    result = DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;
                                break;
                            }
                        case DeviceWorkingMode.Recovery:
                            {
                                if (node != null && IsDeviceNodeDriverOK(node))
                                {
                                    IDeviceNodeInfo supportNode2 = node.Children.Find(0xFE, 1, 2, true);
                                    IDeviceNodeInfo supportNode3 = node.Children.Find(0xFF, 0xFF, 0x51, true);

                                    if ((supportNode2 == null || IsDeviceNodeDriverOK(supportNode2))
                                        && (supportNode3 == null || IsDeviceNodeDriverOK(supportNode3)))
                                        result = DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;

                                }
                                break;
                            }
                        case DeviceWorkingMode.ADB:
                            {
                                if (node != null && IsDeviceNodeDriverOK(node))
                                {
                                    result = DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;
                                }
                                break;
                            }
                        default:
                            {
                                if (node != null && IsDeviceNodeDriverOK(node))
                                    result = DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;
                                break;
                            }
                    }
                }
                else
                    result = DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent;

                if (OSUtils.IsWindows)
                {
                    Version iTunesVersion = AppleMobileDevice.iTunesVersion;
                    if (iTunesVersion.CompareTo(new Version(12, 1)) < 0)
                    {
                        this.mobileServiceOne = IOSUSBConnection.mobileServiceOld;
                        this.mobileServiceTwo = IOSUSBConnection.mobileServiceNew;
                    }
                }

                result |= DeviceConnectPrepareStatus.EnterNormalMode | DeviceConnectPrepareStatus.ConnectDevice;

                return result;
            }

            return DeviceConnectPrepareStatus.Ready | DeviceConnectPrepareStatus.InstallPrivateInstallerService | DeviceConnectPrepareStatus.FixNetworkComponent | DeviceConnectPrepareStatus.EnterNormalMode | DeviceConnectPrepareStatus.ConnectDevice;
        }

        private bool IsDeviceNodeDriverOK(IDeviceNodeInfo node)
        {
            DeviceNodeStatus status = node.Status;
            return (status != DeviceNodeStatus.Reinstall)
                && (status != DeviceNodeStatus.NotConfigured)
                && (status != DeviceNodeStatus.FailedInstall)
                && (status != DeviceNodeStatus.UnsignedDriver)
                && (status != DeviceNodeStatus.DriverFailedLoad);
        }


        private const string mobileServiceOld = "Apple Mobile Device";
        private const string mobileServiceNew = "Apple Mobile Device Service";
        private string mobileServiceOne = mobileServiceNew;
        private string mobileServiceTwo = mobileServiceOld;

        private bool CheckService(string serviceName)
        {
            DeviceConnectPrepareStatus result = 0;

            return CheckService(serviceName, ref result);
        }

        private bool CheckService(string serviceName, ref DeviceConnectPrepareStatus result)
        {
            return false;
        }

        public override bool DriverInitialize(IAsyncTaskExecution parentTask, bool installSuccess)
        {
            base.DriverInitialize(parentTask, installSuccess);

            return InitService(parentTask, IntPtr.Zero);
        }

        private bool InitService(IAsyncTaskExecution parentTask, IntPtr wndOwner)
        {
            Loger.WriteLine("[DC_IOSCOT]InitService began", LogLevel.Write);
            bool result = false;
            if (OSUtils.IsAndroid)
            {
                Loger.WriteLine("[DC_IOSCOT]OSUtils.IsAndroid", LogLevel.Write);
                return DeviceHelper.StartListen(DeviceInfo.Id, wndOwner);
            }

            result = Initialize(parentTask);
            if (!parentTask.IsCancelled)
            {
                if (this.oldServerStateChanged)
                {
                    Loger.WriteLine("[DC_IOSCOT]GetFixOfflineTask", LogLevel.Write);
                    result = parentTask.ExecuteTask(this.GetFixOfflineTask(true));
                }
            }

            return result;
        }

        private bool oldServerStateChanged = false;

        /// <summary>
        /// Starts the mobile device service if it is not running yet.
        /// </summary>
        /// <param name="parentTask">The parent task.</param>
        /// <returns></returns>
        protected override bool Initialize(IAsyncTaskExecution parentTask)
        {
            Loger.WriteLine("[DC_IOSCOT] Initialize ios start.", LogLevel.Write);

            bool result = DeviceListener.DoCheckService();
            if (result)
            {
                Loger.WriteLine("[DC_IOSCOT] Initialize, ios service running", LogLevel.Write);
                return result;
            }

            if (!OSUtils.IsWindows)
                return true;

            if (this.DeviceInfo.DeviceNode.ClassGuid == DeviceClassGuids.NewiTunesClassGUID)
                this.BeginPreventEvents(PreventingEvents.All);

            try
            {
                Loger.WriteLine("[DC_IOSCOT]StartMyAppleService", LogLevel.Write);
                result = DeviceListener.StartMyAppleService();
                if (!result)
                {
                    Loger.WriteLine("[DC_IOSCOT] startNewItuesService", LogLevel.Write);
                    result = startNewItuesService(parentTask);
                }

                if (!result)
                {
                    Loger.WriteLine("[DC_IOSCOT] startOldItunesService", LogLevel.Write);
                    result = startOldItunesService(parentTask, out this.oldServerStateChanged);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[DC_IOSCOT] Initialize ios error: " + ex.Message, LogLevel.Error);
            }
            finally
            {
                if (this.DeviceInfo.DeviceNode.ClassGuid == DeviceClassGuids.NewiTunesClassGUID)
                {
                    System.Threading.Thread.Sleep(6000);
                    this.EndPreventEvents(true);
                }
            }

            Loger.WriteLine("[DC_IOSCOT] Initialize ios end: " + result.ToString(), LogLevel.Write);
            return result;
        }

        protected override void OnConnectTaskStepChanged(object sender, IAsyncTaskStepEventArgs e)
        {
            if (e.Value is ConnectionStep && e.Status == TaskCompletedStatus.Successful)
            {
                if ((ConnectionStep)e.Value == ConnectionStep.Complete)
                {
                    this.Status = DeviceConnectionStatus.Normal;
                    if (this.TipStatus != DeviceConnectionTipStatus.Authorized)
                        base.OnConnectTaskStepChanged(sender, e);
                    return;
                }
            }
            else
            {
                base.OnConnectTaskStepChanged(sender, e);
            }

        }

        public static string RunCmd(string cmd)
        {
            cmd = cmd.Trim().TrimEnd('&');
            using (Process p = new Process())
            {
                if (OSUtils.IsWindows)
                {
                    p.StartInfo.FileName = "cmd.exe";
                    p.StartInfo.Arguments = " /C " + cmd;
                }

                if (OSUtils.IsMacOSX)
                {
                    p.StartInfo.FileName = "/bin/sh";
                    p.StartInfo.ArgumentList.Add("-c");
                    p.StartInfo.ArgumentList.Add(cmd);
                }

                p.StartInfo.UseShellExecute = false;        //是否使用操作系统shell启动
                p.StartInfo.RedirectStandardInput = true;   //接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardOutput = true;  //由调用程序获取输出信息
                p.StartInfo.RedirectStandardError = true;   //重定向标准错误输出
                p.StartInfo.CreateNoWindow = true;          //不显示程序窗口
                p.Start();
                var error = p.StandardError.ReadToEndAsync();
                string result = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                p.Close();
                return result;
            }
        }

        static int GetProcessByPort(int port)
        {
            Loger.WriteLine("[DC_IOSCOT] GetProcessId start", LogLevel.Write);
            var cmd = "netstat -ano|findstr " + port.ToString() + " |findstr LISTENING ";
            string cmdResult = RunCmd(cmd);
            var arr = cmdResult.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int pid = -1;
            if (arr.Length > 0)
            {
                var result = arr[arr.Length - 1].Replace("\r", "").Replace("\n", "");
                int.TryParse(result, out pid);
            }

            Loger.WriteLine("[DC_IOSCOT] GetProcessId end: " + pid, LogLevel.Write);
            return pid;
        }

        protected override bool DoWaitReady(IAsyncTaskExecution task, WaitReadyState expectState, IntPtr wndOwner, ConnectionOptions options)
        {
            Loger.WriteLine("[DC_IOSCOT]DoWaitReady Start", LogLevel.Write);

            switch (DeviceInfo.WorkingMode)
            {
                case DeviceWorkingMode.Recovery:
                case DeviceWorkingMode.DFU:
                case DeviceWorkingMode.ADB:
                    this.Status = DeviceConnectionStatus.NoModuleDriver;
                    Loger.WriteLine("[DC_IOSCOT] workingmode is not normal, exit.", LogLevel.Write);
                    return false;
            }

            if (task.IsCancelled)
                return false;

            Loger.WriteLine("[DC_IOSCOT] DoWaitReady before WaitDriverInstallDone", LogLevel.Write);
            if (!this.WaitDriverInstallDone(task, -1))
            {
                Loger.WriteLine("[DC_IOSCOT] DoWaitReady End WaitDriverInstallDone false", LogLevel.Write);
                return false;
            }
            Loger.WriteLine("[DC_IOSCOT] DoWaitReady End WaitDriverInstallDone", LogLevel.Write);

            if (task.IsCancelled)
                return false;

            Loger.WriteLine("[DC_IOSCOT] DoWaitReady before InitService", LogLevel.Write);
            //service 启动失败 
            bool result = InitService(task, wndOwner);
            if (!result)
                return false;

            Loger.WriteLine("[DC_IOSCOT] DoWaitReady end InitService", LogLevel.Write);

            if (task.IsCancelled)
                return false;

            Loger.WriteLine("[DC_IOSCOT] start listen and wait.", LogLevel.Write);
            int listenFailures = 0;

            int waitFailures = 0;
            int seconds = 5;

            IAsyncTask waitDeviceArrivedTask = null;

            while (task.CanContinue)
            {
                try
                {
                    Loger.WriteLine("[DC_IOSCOT] wait ready STEP_1", LogLevel.Write);
                    result = DeviceListener.Start(task);
                    Loger.WriteLine("[DC_IOSCOT] service_listen: " + result.ToString(), LogLevel.Write);
                    if (!result)
                    {
                        DeviceListener.Stop();
                        listenFailures++;
                        Loger.WriteLine("[DC_IOSCOT] service_listen, try Times: " + listenFailures, LogLevel.Write);
                        if (listenFailures < 3)
                        {
                            Thread.Sleep(2000);
                            continue;
                        }
                        else if (listenFailures < 5)
                        {
                            result = InitService(task, wndOwner);
                            Loger.WriteLine("[DC_IOSCOT] service_listen M2: " + result.ToString(), LogLevel.Write);
                            Thread.Sleep(3000);
                            continue;
                        }
                        else if (listenFailures < 8)
                        {
                            Loger.WriteLine("[DC_IOSCOT] service_listen M3 start ", LogLevel.Write);
                            RestartService(task, wndOwner);
                            Loger.WriteLine("[DC_IOSCOT] service_listen M3 end", LogLevel.Write);
                            Thread.Sleep(3000);
                            continue;
                        }
                        else
                        {
                            //start_service 失败直接退出。
                            return false;
                        }
                    }

                    listenFailures = 0;

                    Loger.WriteLine("[DC_IOSCOT] wait ready STEP_2", LogLevel.Write);
                    if (this.DeviceInfo.PSN != device.PSN)
                    {
                        Loger.WriteLine("[DC_IOSCOT] psn changed, re-init amdevice.", LogLevel.Write);
                        this.device.Arrived -= OnDeviceArrived;
                        this.device.Dispose();
                        this.device = new AMDevice(this.DeviceInfo.PSN);
                        this.device.Arrived += OnDeviceArrived;

                        //同时需要重新等待新的device.
                        waitDeviceArrivedTask = null;
                    }

                    if (waitDeviceArrivedTask == null)
                    {
                        waitDeviceArrivedTask = DeviceListener.AddWait(device.PSN, null, null);
                    }

                    result = task.WaitTaskDone(waitDeviceArrivedTask, seconds * 1000);
                    Loger.WriteLine("[DC_IOSCOT] wait_device: " + result.ToString(), LogLevel.Write);

                    if (!result)
                    {
                        waitFailures++;
                        Loger.WriteLine("[DC_IOSCOT] wait_device Times: " + waitFailures, LogLevel.Write);
                        if (waitFailures < 2)
                        {
                            continue;
                        }
                        else if (waitFailures < 5)
                        {
                            try
                            {
                                this.BeginPreventEvents(PreventingEvents.All);
                                Loger.WriteLine("[DC_IOSCOT] wait_device M2 start", LogLevel.Write);
                                result = task.ExecuteTask(this.GetFixOfflineTask(true));
                                Loger.WriteLine("[DC_IOSCOT] wait_device M2 result: " + result.ToString(), LogLevel.Write);
                                seconds++;
                                continue;
                            }
                            finally
                            {
                                this.EndPreventEvents(true);
                            }
                        }
                        else if (waitFailures < 8)
                        {
                            Loger.WriteLine("[DC_IOSCOT] wait_device M3 start", LogLevel.Write);
                            //监听服务重启               
                            DeviceListener.Stop();
                            RestartService(task, wndOwner);
                            Thread.Sleep(3000);
                            seconds++;
                            Loger.WriteLine("[DC_IOSCOT] wait_device M3 end", LogLevel.Write);
                            continue;
                        }
                        else
                        {
                            //wait_device 失败
                            return false;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Loger.WriteLine("[DC_IOSCOT] listen and wait Error: " + ex.Message, LogLevel.Error);
                    continue;
                }
                break;
            }

            Loger.WriteLine("[DC_IOSCOT] listen and wait both ok.", LogLevel.Write);
            if (task.IsCancelled)
                return false;


            //重新初始化服务
            InitService(task, wndOwner);
            Loger.WriteLine("[DC_IOSCOT]DoWaitReady End DeviceListener ", LogLevel.Write);

            if (this.DeviceInfo.WorkingMode == DeviceWorkingMode.ADB)
            {
                this.Status = DeviceConnectionStatus.NoModuleDriver;
                return false;
            }

            Loger.WriteLine("[DC_IOSCOT] start WaitReady Task", LogLevel.Write);

            WaitReadyTask waitReadyTask = new WaitReadyTask(this, expectState, options);
            result = task.ExecuteTask(waitReadyTask);

            Loger.WriteLine("[DC_IOSCOT]DoWaitReady End", LogLevel.Write);
            return result;
        }

        private void RestartService(IAsyncTaskExecution task, IntPtr wndOwner)
        {
            Loger.WriteLine("[DC_IOSCOT] RestartService begin. ", LogLevel.Write);
            StopiTunesService(task);
            DriverInstallerUtils.KillProcess(GetProcessByPort(27015));

            bool result = InitService(task, wndOwner);
            Loger.WriteLine("[DC_IOSCOT] re-start result: " + result.ToString(), LogLevel.Write);
            if (!result)
            {
                result = DeviceListener.StartMyAppleService();
            }

            Loger.WriteLine("[DC_IOSCOT] RestartService end: " + result.ToString(), LogLevel.Write);
        }

        /// <summary>
        /// Updates the device information.
        /// </summary>
        /// <param name="task">The task.</param>
        public void UpdateDeviceInfo(IAsyncTaskExecution task)
        {
            if (task == null || task.CanContinue)
            {
                AMDeviceInfo ampd = this.device.Info;

                this.DeviceInfo.BeginUpdate();
                try
                {
                    string model = ampd.Model;
                    if (!String.IsNullOrEmpty(model))
                    {
                        DeviceInfo.Model = model;
                    }

                    string deviceName = this.device.Info.DeviceName;
                    if (!String.IsNullOrEmpty(deviceName))
                    {
                        DeviceInfo.FriendlyName = deviceName;
                    }

                    DeviceInfo.AlternateImages = ampd.GetLargeIconWithColor(DeviceInfo.LargeIcon);

                    DeviceInfo.OSVersion = ampd.ProductVersion;

                    RecoveryModeInfo recoveryModeInfo = this.RecoveryModeInfo;

                    recoveryModeInfo.ProductType = ampd.ProductType;
                    recoveryModeInfo.Model = ampd.Model;
                    recoveryModeInfo.SerialNumber = ampd.SerialNumber;
                    recoveryModeInfo.UniqueDeviceID = ampd.UDID;

                    recoveryModeInfo.UniqueChipID = ampd.UniqueChipID;
                    recoveryModeInfo.BoardId = ampd.BoardId;
                    recoveryModeInfo.ChipId = ampd.ChipId;

                    recoveryModeInfo.HardwareModel = ampd.HardwareModel;

                    this.InitMiniTunesVersion();
                }
                finally
                {
                    this.DeviceInfo.EndUpdate();
                }
            }
        }

        protected override bool DoRetryAuth(IAsyncTaskExecution task, object userState)
        {
            return this.DoFixOffline(task, true);
        }

        private bool startNewItuesService(IAsyncTaskExecution task)
        {
            string uwpServiceExePath = null;
            bool result = false;
            if (CheckUWPService(out uwpServiceExePath))
            {
                AsyncTask startTask = AsyncTask.NewTask<string>(String.Empty,
                    new AsyncTaskFunc<string>(StartUWPiTunesService),
                    uwpServiceExePath, null, null);

                result = task.ExecuteTask(startTask);
                if (result)
                {
                    result = DeviceListener.DoCheckService();
                }
            }

            return result;
        }

        private bool startOldItunesService(IAsyncTaskExecution task, out bool stateChanged)
        {
            bool result = false;
            stateChanged = false;
            if (!result && this.CheckService(mobileServiceOne))
            {
                result = task.ExecuteTask(ServiceHelper.StartService(mobileServiceOne, out stateChanged));
            }

            if (!result && this.CheckService(mobileServiceTwo))
            {
                result = task.ExecuteTask(ServiceHelper.StartService(mobileServiceTwo, out stateChanged));
            }

            if (result)
            {
                result = DeviceListener.DoCheckService();
            }
            return result;
        }

        private bool CheckUWPService(out string uwpServiceExePath)
        {
            try
            {
                using (RegistryKey iTunesSubKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\iTunes.exe"))
                {
                    if (iTunesSubKey != null)
                    {
                        string iTunesFilePath = (string)iTunesSubKey.GetValue(String.Empty, String.Empty);
                        if (!String.IsNullOrEmpty(iTunesFilePath) && File.Exists(iTunesFilePath))
                        {
                            string iTunesFolderPath = Path.GetDirectoryName(iTunesFilePath);

                            uwpServiceExePath = Path.Combine(iTunesFolderPath, @"AMDS64\AppleMobileDeviceProcess.exe");
                            if (File.Exists(uwpServiceExePath))
                                return true;

                            uwpServiceExePath = Path.Combine(iTunesFolderPath, @"AMDS32\AppleMobileDeviceProcess.exe");
                            if (File.Exists(uwpServiceExePath))
                                return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            uwpServiceExePath = String.Empty;
            return false;
        }

        private bool StartUWPiTunesService(AsyncTask task, string uwpServiceExePath)
        {
            bool result = false;
            MutableFileInfo uwpServiceExeFile = new MutableFileInfo(uwpServiceExePath);

            if (uwpServiceExeFile.Exists)
            {
                MutableDirectoryInfo targetDir = new MutableDirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Apple Computer\iTunes" + uwpServiceExeFile.Directory.Name));

                uwpServiceExeFile.Directory.CopyTo(targetDir, true);

                MutableDirectoryInfo parentDir = uwpServiceExeFile.Directory.Parent;
                CopyFileTo(parentDir, @"AppleVersions.dll", targetDir);
                CopyFileTo(parentDir, @"ASL.dll", targetDir);
                CopyFileTo(parentDir, @"CFNetwork.dll", targetDir);
                CopyFileTo(parentDir, @"CoreFoundation.dll", targetDir);
                CopyFileTo(parentDir, @"dnssd.dll", targetDir);
                CopyFileTo(parentDir, @"icudt55.dll", targetDir);
                CopyFileTo(parentDir, @"icudt62.dll", targetDir);
                CopyFileTo(parentDir, @"libdispatch.dll", targetDir);
                CopyFileTo(parentDir, @"libicuin.dll", targetDir);
                CopyFileTo(parentDir, @"libicuuc.dll", targetDir);
                CopyFileTo(parentDir, @"libxml2.dll", targetDir);
                CopyFileTo(parentDir, @"objc.dll", targetDir);
                CopyFileTo(parentDir, @"pthreadVC2.dll", targetDir);
                CopyFileTo(parentDir, @"SQLite3.dll", targetDir);
                CopyFileTo(parentDir, @"zlib1.dll", targetDir);
                IMutableDirectoryInfo subParentDir = parentDir.GetDirectory(@"VFS\SystemX64");
                CopyFileTo(subParentDir, @"msvcp100.dll", targetDir);
                CopyFileTo(subParentDir, @"msvcr100.dll", targetDir);
                CopyFileTo(subParentDir, @"msvcr120.dll", targetDir);

                IMutableFileInfo targetExeFile = targetDir.GetFile(uwpServiceExeFile.Name);

                result = targetExeFile.Exists;
                if (result)
                {
                    result = DeviceListener.StartUWPAppleService(task, targetExeFile.FullName);
                }
            }

            return result;
        }

        private bool CopyFileTo(IDirectoryInfo srcDirInfo, string fileName, IMutableDirectoryInfo destDirInfo)
        {
            bool result = false;
            var srcFile = srcDirInfo.GetFile(fileName);
            try
            {
                if (srcFile.Exists)
                {
                    var destFile = destDirInfo.GetFile(fileName);
                    srcFile.CopyTo(destFile, true);
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[DC_IOSCOT] ios dll CopyFileTo error: " + ex.Message + fileName, LogLevel.Error);
                result = false;
            }

            return result;
        }

        private bool StopiTunesService(IAsyncTaskExecution task)
        {
            bool result = false;
            bool stateChanged = false;
            if (this.CheckService(mobileServiceOne))
            {
                result = task.ExecuteTask(ServiceHelper.StopService(mobileServiceOne, out stateChanged));
            }

            if (!result && this.CheckService(mobileServiceTwo))
            {
                result = task.ExecuteTask(ServiceHelper.StopService(mobileServiceTwo, out stateChanged));
            }


            return result;
        }


        #region IOSDeviceConnection Members
        protected override bool DoDisConnect(IAsyncTaskExecution task, object userState)
        {
            AMDevice amdevice = this.device;
            if (amdevice != null)
                amdevice.DisConnect();
            return base.DoDisConnect(task, userState);
        }

        private void SetUnArrived()
        {
            this.device.SetUnArrived();
        }

        protected override bool DoEject(IAsyncTaskExecution task, EjectDeviceOptions options)
        {
            return base.DoEject(task, options);
        }


        protected override bool DoShutdown(IAsyncTaskExecution task, DeviceShutdownKind kind)
        {
            if (this.CheckAndRecordRebootNotPreventing(kind))
            {
                ShutdownTask shutdownTask = new ShutdownTask(this, kind);
                return task.ExecuteTask(shutdownTask, 1.0);
            }
            return false;
        }

        internal bool DoFixOffline(IAsyncTaskExecution task, bool blockEvents)
        {
            return base.DoFixOffline(task, blockEvents);
        }

        #endregion

        #region Mobile Backup Support

        public IAsyncTask ClearBackupPassword(ExpectTaskState taskState, SyncCompletedHandler completed, object userState)
        {
            return new BackupClearPasswordTask(this.BaseDevice, completed, userState).Start(taskState);
        }

        public IAsyncTask ChangeBackupPassword(ExpectTaskState taskState, string oldPassword, string newPassword, SyncCompletedHandler completed, object userState)
        {
            return new BackupPasswordTask(this.BaseDevice, oldPassword, newPassword, completed, userState).Start(taskState);
        }

        public IAsyncTask Backup(ExpectTaskState taskState, string path, SyncCompletedHandler completed, object userState)
        {
            return new FullBackupTask(this.device, path, AppleBackupOptions.None, completed, userState).Start(taskState);
        }

        public IAsyncTask Restore(ExpectTaskState taskState, string path, string password, SyncCompletedHandler completed, object userState)
        {
            return new RestoreTask(this.device, new MutableDirectoryInfo(path), password, AppleRestoreOptions.Default, completed, userState, true).Start(taskState);
        }

        public IAsyncTask Backup(ExpectTaskState taskState, IMutableDirectoryInfo backupDir, AppleBackupOptions options, SyncCompletedHandler completed, object userState)
        {
            return new FullBackupTask(this.device, backupDir, options, completed, userState).Start(taskState);
        }

        public IAsyncTask Restore(ExpectTaskState taskState, string path, string password, SyncCompletedHandler completed, object userState, bool bCheckRestore)
        {
            return new RestoreTask(this.device, new MutableDirectoryInfo(path), password, AppleRestoreOptions.Default, completed, userState, bCheckRestore).Start(taskState);
        }

        public IAsyncTask Restore(ExpectTaskState taskState, IMutableDirectoryInfo backupDir, string password, AppleRestoreOptions options, SyncCompletedHandler completed, object userState)
        {
            return new RestoreTask(this.device, backupDir, password, options, completed, userState, true).Start(taskState);
        }

        public IAsyncTask Reset(ExpectTaskState taskState, string password, AppleResetOptions options, SyncCompletedHandler completed, object userState)
        {
            return new ResetRestoreTask(this.device, password, options, completed, userState).Start(taskState);
        }

        public bool CheckIsBackup(IMutableDirectoryInfo backupDir)
        {
            return 
                backupDir.FileExists("Info.plist") &&
                backupDir.FileExists("Status.plist") &&
                backupDir.FileExists("Manifest.plist") &&

                 (backupDir.FileExists("Manifest.mbdb") || backupDir.FileExists("Manifest.db"));
        }

        public IAsyncTask CheckBackupPassword(ExpectTaskState taskState, SyncCompletedHandler completed, object userState)
        {
            return new BackupCheckLoadTask(this.device, completed, userState).Start(taskState);
        }

        public ICustomBackupTask CustomBackup(ExpectTaskState taskState, IMutableDirectoryInfo backupDir, SyncCompletedHandler completed, object userState, bool bBackupCheck)
        {
            CustomBackupTask task = new CustomBackupTask(this.device, backupDir, AppleBackupOptions.None, completed, userState, bBackupCheck);
            task.Start(taskState);
            return task;
        }

        public IAsyncTask CustomRestore(string backupDir, string password, CustomContentTypes kind, SyncCompletedHandler completed, object userState)
        {
            var restoreTask = new iTunesRestoreTask(this, backupDir, password, kind, completed, userState);
            restoreTask.Start();
            return restoreTask;
        }

        public bool IsAppInstalled(CustomContentTypes type, out string appversion)
        {
            bool result = false;
            appversion = string.Empty;
            var appManager = this.AppManager;
            if ((type & CustomContentTypes.WeChat) == CustomContentTypes.WeChat)
            {
                if (appManager.IsAppInstalled("com.tencent.xin", out appversion))
                    result = true;
            }
            else if ((type & CustomContentTypes.WABusiness) == CustomContentTypes.WABusiness)
            {
                if (appManager.IsAppInstalled("net.whatsapp.WhatsAppSMB", out appversion))
                    result = true;
            }
            else if ((type & CustomContentTypes.WhatsApp) == CustomContentTypes.WhatsApp)
            {
                if (appManager.IsAppInstalled("net.whatsapp.WhatsApp", out appversion))
                    result = true;
            }
            else if ((type & CustomContentTypes.Viber) == CustomContentTypes.Viber)
            {
                if (appManager.IsAppInstalled("com.viber", out appversion))
                    result = true;
            }
            else if ((type & CustomContentTypes.Line) == CustomContentTypes.Line)
            {
                if (appManager.IsAppInstalled("jp.naver.line", out appversion))
                    result = true;
            }
            else if ((type & CustomContentTypes.Kik) == CustomContentTypes.Kik)
            {
                if (appManager.IsAppInstalled("com.kik.chat", out appversion))
                    result = true;
            }

            return result;
        }

        public BackupDeviceInfo GetiTunesBackup(string backuppath)
        {
            return iTunesBackupFilesBuildTask.ParseiTunesBackup(backuppath);
        }
        #endregion

        #region Properties
        public override double ReadTransferRate
        {
            get
            {
                if (OSUtils.IsAndroid)
                {
                    return 30 * 1024 * 1024;
                }
                return base.ReadTransferRate;
            }
        }

        public override double WriteTransferRate
        {
            get
            {
                if (OSUtils.IsAndroid)
                {
                    return 30 * 1024 * 1024;
                }
                return base.WriteTransferRate;
            }
        }

        internal BackupAppManager AppManager
        {
            get
            {
                if (appManager == null)
                {
                    appManager = new BackupAppManager(this.device);
                }
                return appManager;
            }
        }

        private BackupAppManager appManager;
        #endregion

        #region IOSDeviceConnection Members
        public AMDevice BaseDevice
        {
            get
            {
                return this.device;
            }
        }

        public new USBDeviceBaseInfo DeviceInfo
        {
            get
            {
                return base.DeviceInfo;
            }
        }

        private RecoveryModeInfo RecoveryModeInfo
        {
            get
            {
                if (recoveryModeInfo == null)
                {
                    recoveryModeInfo = new RecoveryModeInfo(this);
                }
                return recoveryModeInfo;
            }
        }

        private RecoveryModeInfo recoveryModeInfo;

        #endregion

        IRecoveryModeInfo IIOSDeviceConnection.RecoveryModeInfo
        {
            get
            {
                return this.RecoveryModeInfo;
            }
        }
    }
}
