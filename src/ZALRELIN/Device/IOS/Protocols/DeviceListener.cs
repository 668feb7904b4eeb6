/*
 * Tracks Apple mobile devices through a usbmuxd-style socket service: it can relaunch the service
 * executable, checks that the service answers connections, and runs one background monitor that
 * sends a listen request and turns the event stream into a shared device list. Device add and
 * remove packets update Devices and raise Attached and Detached, while Paired and UnPaired plist
 * messages are forwarded to the matching device object. Start blocks until the monitor's first
 * listen attempt reports, and Stop or process exit cancels the monitor, whose final cleanup
 * detaches every device still listed. PullDevices asks the service for a one-off device list over
 * a separate connection, and AddWait lets a caller wait for a device with a given serial to
 * attach. The service type named in listen and list replies is kept in RunningServiceType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ZALRELIN.Common;
using ZALRELIN.Configuration;
using ZALRELIN.Device.IOS.Models;
using ZALRELIN.Device.Interop;
using ZALRELIN.Models;
using ZALRELIN.Serialization;
using ZALRELIN.Services;

namespace ZALRELIN.Device.IOS.Protocols {
    /// <summary>
    /// All state is static, so the process has one listening socket, one device list and at most
    /// one monitor task; initSyncObject serialises starting and stopping, devices.SyncRoot guards
    /// the list, and syncObject guards the pending wait events.
    /// </summary>
    public static class DeviceListener
    {
        /// <summary>
        /// Raised on whichever thread handles the change (the monitor thread or the PullDevices
        /// task), and also for a device that was already listed when a repeated add arrives.
        /// </summary>
        public static event AMDeviceListChangeEventHandler Attached;
        public static event AMDeviceListChangeEventHandler Detached;
		
        /// <summary>
        /// The single long-lived connection that the monitor uses for the listen request and the
        /// event stream; Stop closes it, while Exit, DoPullDevices and DoCheckService each open
        /// their own client.
        /// </summary>
        private static USBMuxdClient socket = new USBMuxdClient(0);
        private static AMDeviceIdList devices = new AMDeviceIdList();
        /// <summary>
        /// Set by Start before it waits, and cleared by Stop, by a failed Start or by the monitor's
        /// own exit; while it is non-null, Start returns true without starting another monitor.
        /// </summary>
        private static AsyncTask monitorTask;
        /// <summary>
        /// Ensures the ProcessExit handler is attached only once, however many times Start runs.
        /// </summary>
        private static bool handledExit;

        private static readonly object syncObject = new object();
        private static readonly object initSyncObject = new object();
            
        /// <summary>
        /// Waits from AddWait whose device has not attached yet; each entry is removed once it
        /// fires.
        /// </summary>
        private static List<DeviceWaitEvent> waitEvents = new List<DeviceWaitEvent>();
        private static string content = string.Empty;
        
		/// <summary>
		/// Updated from the ServiceType key of each successful listen or list reply: MobileGo when
		/// that string matches ignoring case, Apple otherwise, including when the key is absent.
		/// </summary>
		private static AppleMobileServiceType runningServiceType = AppleMobileServiceType.Apple;
		
        /// <summary>
        /// Returns true at once when a client can already connect. Otherwise it kills leftover
        /// service processes and makes up to five launch attempts of the configured executable,
        /// returning true only when a process with the executable's file name is still present
        /// about 1.5 seconds after a launch.
        /// </summary>
        public static bool StartMyAppleService()
        {
            Loger.WriteLine("[DC_Listener] StartMyAppleService start.");
            // Held across the whole launch so concurrent starters and Start cannot interleave; the
            // finally releases it on every return path.
            System.Threading.Monitor.Enter(initSyncObject);
            try
            {
                Loger.WriteLine("[DC_Listener] StartMyAppleService lock.");

                if (DoCheckService())
                {
                    Loger.WriteLine("[DC_Listener] StartMyAppleService, started.");
                    return true;
                }

                // With false, only AppleMobileService processes are killed here;
                // AppleMobileDeviceService is killed at the top of each attempt below.
                StopServiceProcess(false); 

                string sPath = BaseConfig.Instance.Drivers.AppleServicePath;
                // A missing executable ends with false before any further process is touched.
                if (!File.Exists(sPath))
                {
                    Loger.WriteLine("[DC_Listener] apple service no exist.");
                    return false;
                }
                //start my service
                const int iWaitTime = 300;
                // j is incremented inside the body, so the log numbers the attempts 1 to 5.
                for (int j = 0; j < 5; )
                {
                    StopServiceProcess("AppleMobileDeviceService");
                    j++;
                    Loger.WriteLine("[DC_Listener] StartMyAppleService, Times: " + j);

                    content = string.Empty;

                    // Only the first attempt (j == 1) starts the process directly, hidden and with
                    // redirected output; attempts 2 to 5 go through DriverInstallerUtils.RunExe.
                    if (j < 2)
                    {
                        Process.Start(new ProcessStartInfo(sPath)
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        });

                    }
                    else
                    {
                        DriverInstallerUtils.RunExe(sPath);
                    }

                    // Polls six times at 300 ms. Because k is decremented before each check, it
                    // takes the values 4, 3, 2, 1, 0, -1, so a found process is accepted only on
                    // the fifth or sixth check (k 1 or 0), about 1500 to 1800 ms after launch.
                    // Earlier sightings are only logged, and if no check passes, the outer loop
                    // kills and relaunches.
                    int k = 5;
                    while (k >= 0)
                    {
                        k--;
                        Thread.Sleep(iWaitTime);

                        // The match is by the executable's file name without extension, so any
                        // process with that name counts.
                        Process[] ps = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(sPath));
                        if (ps.Length > 0)
                        {
                            Loger.WriteLine("[DC_Listener] checking my apple service.");

                            if (k <= 1)
                            {
                                Loger.WriteLine("[DC_Listener] my apple service start ok.");
                                return true;
                            }
                        }
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(initSyncObject);

                Loger.WriteLine("[DC_Listener] StartMyAppleService exit lock.");
            }

            // Reached only after all five attempts have failed.
            return false;
        }

        /// <summary>
        /// Takes the same fast path as StartMyAppleService, but runs the given executable once as
        /// an AsyncProcessTask, either through parentTask or by starting it and waiting directly.
        /// The result is that task's outcome rather than a new connection check.
        /// </summary>
        public static bool StartUWPAppleService(IAsyncTaskExecution parentTask, string servicePath)
        {
            Loger.WriteLine("[DC_Listener] StartUWPAppleService start.");
            bool bRet = false;
            System.Threading.Monitor.Enter(initSyncObject);
            try
            {
                Loger.WriteLine("[DC_Listener] StartUWPAppleService lock.");
                if (DoCheckService())
                {
                    Loger.WriteLine("[DC_Listener] StartUWPAppleService started.");
                    return true;
                }

                AsyncTask task = new AsyncProcessTask(
                    new ProcessStartInfo(servicePath)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    },
                     ExecuteWait.None, null, null);


                if (parentTask != null)
                {
                    bRet = parentTask.ExecuteTask(task);
                }
                else
                {
                    task.Start();
                    bRet = task.WaitDone();
                }

                // The 3000 ms pause happens while initSyncObject is still held, so Start and other
                // starters wait through it as well.
                if (bRet)
                    AsyncTask.ThreadSleep(3000);

                Loger.WriteLine("[DC_Listener] StartUWPAppleService end: " + bRet.ToString());
            }
            finally
            {
                System.Threading.Monitor.Exit(initSyncObject);

                Loger.WriteLine("[DC_Listener] StartUWPAppleService exit lock");
            }

            return bRet;
        }

        /// <summary>
        /// The default false leaves AppleMobileDeviceService running; true kills it too.
        /// </summary>
        public static void StopServiceProcess(bool stopiTunesProc=false)
        {
            StopServiceProcess("AppleMobileService");

            if(stopiTunesProc)
                StopServiceProcess("AppleMobileDeviceService");
        }

        /// <summary>
        /// Makes up to five rounds, and each round kills only the first process returned, because
        /// of the break inside the foreach; the loop ends early once none is found. For example,
        /// three matching processes take three killing rounds plus a fourth that finds none. A
        /// failed lookup or Kill is logged and the next round retries.
        /// </summary>
        private static void StopServiceProcess(string procName)
        {
            for (int i = 0; i < 5; ++i)
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName(procName);
                    if (processes == null || processes.Length == 0)
                        break;

                    Trace.WriteLine("[DC_Listener] Find process: " + procName);
                    foreach (Process p in processes)
                    {
                        p.Kill();
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Loger.WriteLine(ex.Message, LogLevel.Info);
                }
            }           
        }
        
        /// <summary>
        /// While a monitor exists this returns true without waiting. Otherwise it launches
        /// DoMonitor on its own thread and blocks until that monitor completes startTask with the
        /// result of its first listen attempt.
        /// </summary>
        public static bool Start(IAsyncTaskExecution parentTask)
        {
            bool success = false;
			System.Threading.Monitor.Enter(initSyncObject);
			try
			{
				if (monitorTask != null)
				{
					success = true;
				}
				else
				{
					if (!handledExit)
					{
						handledExit = true;
						AppDomain.CurrentDomain.ProcessExit += OnProcExit;
					}
					// Create wait event
					WaitAsyncTask startTask = new WaitAsyncTask();
					// Start monitor task
					AsyncTask newTask = AsyncTask.NewTask<WaitAsyncTask>("usbmuxd monitor", DoMonitor, startTask, null, null);
					newTask.StartInThread();

                    // Stored before waiting. The monitor's finally needs initSyncObject, which
                    // this method still holds, so the monitor cannot clear the field or clean up
                    // until Start has set or reset it and released the lock.
                    DeviceListener.monitorTask = newTask;
					
					// wait until listening
					if (parentTask != null)
					{
						success = parentTask.ExecuteTask(startTask);
					}
					else
					{
						success = startTask.WaitDone();
					}

                    if (!success)
                    {
                        // On failure the monitor has already left its loop; clearing the field
                        // here lets that monitor's finally see null and run Cleanup, and lets a
                        // later Start try again.
                        DeviceListener.monitorTask = null;
                    }
				}                
			}
			finally
			{
				System.Threading.Monitor.Exit(initSyncObject);
			}

			return success;
        }
		
		/// <summary>
		/// Registered once by Start; it cancels the monitor and closes the socket as the process
		/// shuts down.
		/// </summary>
		private static void OnProcExit(object sender, EventArgs e)
		{
			Stop();
		}
		
		/// <summary>
		/// Closes the shared socket first, then forgets and cancels the monitor; it returns true
		/// only if a monitor was registered.
		/// </summary>
		public static bool Stop()
		{
            Loger.WriteLine("[DC_Listener] stop monitorTask");

            socket.Close();
			// Read into a local so the cancel and the return value use the same task.
			AsyncTask task = monitorTask;
			if (task != null)
			{
				monitorTask = null;
				task.Cancel();
			}
			return (task != null);
		}
		
        /// <summary>
        /// Sends an exit-listen request over a new client, separate from the monitor's socket, and
        /// returns true only if the connection, the send and an OK result all succeed; the monitor
        /// task is left running.
        /// </summary>
        public static bool Exit()
        {
            bool ret = false;
            using (USBMuxdClient usbmuxdClient = new USBMuxdClient(5000))
            {
                if (usbmuxdClient.Connect() && usbmuxdClient.send_exit_listen_packet())
                {
                    usbmuxd_result code;
                    NSPropertyList plist;
                    ret = usbmuxdClient.usbmuxd_get_result(out code, out plist) && code == usbmuxd_result.OK;
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Runs on the monitor thread. Each pass sends a listen request on the shared socket, then
        /// reads events until a read does not return OK, the task is cancelled, or an exception
        /// occurs; after a read failure or a caught exception it loops back and listens again while
        /// the task can continue. Only the first pass reports to startTask, and a failed listen on
        /// any pass ends the monitor.
        /// </summary>
        private static bool DoMonitor(AsyncTask task, WaitAsyncTask startTask)
        {
            bool success = false;
            try
            {
                while (task.CanContinue)
                {
                    Loger.WriteLine("[DC_Listener] DoMonitor running", LogLevel.Info);
                    try
                    {
                        success = usbmuxd_listen();
                        Loger.WriteLine("[DC_Listener] DoMonitor skt listen: " + success.ToString(), LogLevel.Info);
                    }
                    catch (Exception ex)
                    {
                        success = false;
                        Loger.WriteLine("[DC_Listener] Start Listen Error: ", ex);
                    }

                    if (startTask != null)
                    {
                        // Nulling after the first report means later re-listens never fire the
                        // start event a second time.
                        startTask.FireCompleted(success);
                        startTask = null;
                    }

                    if (!success)
                        break;
                    
                    try
                    {
                        while (task.CanContinue && get_next_event() == usbmuxd_result.OK)
                        {
                            task.Sleep(1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Loger.WriteLine("[DC_Listener] Listen Event Error: ", ex);
                        // After closing, the outer loop sends a new listen request if the task can
                        // still continue.
                        socket.Close();
                    }
                }
            }
            finally                
            {
                lock (initSyncObject)
                {
                    // a Start after Stop may already run a new monitor: leave its devices and task alone
                    if (monitorTask == null || monitorTask == task)
                    {
                        // Cleanup raises Detached for every device still listed, so subscribers
                        // see all devices go away when monitoring ends.
                        Cleanup();
                        monitorTask = null;
                    }
                }
            }
            
            return success;
        }

        /// <summary>
        /// Connects the shared socket and sends a listen request; an OK reply records the service
        /// type and returns true. A BADVERSION reply changes USBMuxdClient.ProtocolVersion and
        /// resends: 0 becomes 1, 1 becomes 0 and 2 becomes 1. Any other reply, a version outside 0
        /// to 2, or a failed send ends with false.
        /// </summary>
        private static bool usbmuxd_listen()
        {
            Loger.WriteLine("[DC_Listener] send listen package", LogLevel.Info);
            bool success = false;
            
            if (socket.Connect())
            {
                while (socket.send_listen_packet())
                {
                    // just to check if we got ok
                    usbmuxd_result code;
                    NSPropertyList plist;
                    success = (socket.usbmuxd_get_result(out code, out plist) && code == usbmuxd_result.OK);

                    if (success)
                    {
                        // A null plist leaves runningServiceType as it was.
                        if (plist != null)
                        {
                            if (string.Equals(plist.ContentDict.TryGetValue("ServiceType", string.Empty), 
                                "MobileGo", StringComparison.OrdinalIgnoreCase))
                            {
                                DeviceListener.runningServiceType = AppleMobileServiceType.MobileGo;
                            }
                            else
                            {
                                DeviceListener.runningServiceType = AppleMobileServiceType.Apple;
                            }
                        }
                        break;
                    }
                    switch (code)
                    {
                        case usbmuxd_result.BADVERSION:
                            // switch protocol version
                            switch (USBMuxdClient.ProtocolVersion)
                            {
                                case 0:
                                    USBMuxdClient.ProtocolVersion = 1;
                                    // This continue restarts the enclosing while, so the listen
                                    // packet is sent again with the new version.
                                    continue;
                                case 1:
                                    USBMuxdClient.ProtocolVersion = 0;
                                    continue;
                                case 2:
                                    USBMuxdClient.ProtocolVersion = 1;
                                    continue;
                            }
                            Loger.WriteLine(string.Format("[DC_Listener] ERROR: BADVersion {0}", code), LogLevel.Error);
                            // This break leaves only the switch; the lines below still log and
                            // then leave the while.
                            break;
                    }
                    Loger.WriteLine(string.Format("[DC_Listener] ERROR: did not get OK but {0}", code), LogLevel.Error);
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Reads one packet from the shared socket and applies it: DEVICE_ADD adds the device,
        /// DEVICE_REMOVE removes it, and a dictionary PLIST whose MessageType is Paired or UnPaired
        /// notifies the matching listed device. It returns the receive result, or BadPacket when
        /// the payload is missing, and any non-OK value makes DoMonitor stop reading and listen
        /// again.
        /// </summary>
        private static usbmuxd_result get_next_event()
        {
            usbmuxd_result ret = usbmuxd_result.Unknown;
            // attempt to read the first 16 bytes (usbmuxd header)
            usbmuxd_header header;
            byte[] payload = null;
            int recved;
            NSPropertyList plist;
            
            ret = socket.receive_packet(out header, out payload, out plist, out recved);
            if (ret != usbmuxd_result.OK)
            {
                return ret;
            }

            if (payload == null)
            {
                Loger.WriteLine("[DC_Listener] Invalid packet received, payload is missing!", LogLevel.Error);
                return usbmuxd_result.BadPacket;
            }

            if (header.message == usbmuxd_msgtype.DEVICE_ADD)
            {
                // The payload is marshalled straight into usbmuxd_device_record, starting at
                // offset 0.
                usbmuxd_device_record devInfo = (usbmuxd_device_record)ByteArrayHelper.ToStructure(payload, 0, typeof(usbmuxd_device_record));
                Loger.WriteLine("[DC_Listener] device add event:" + devInfo.serialNumber, LogLevel.Info);
                AddDevice(devInfo);
            }
            else if (header.message == usbmuxd_msgtype.DEVICE_REMOVE)
            {
                // The removed device's id is the payload's first four bytes, read in the machine's
                // byte order by BitConverter.
                int deviceId = BitConverter.ToInt32(payload, 0);
                RemoveDevice(deviceId);
            }
            else if (header.message == usbmuxd_msgtype.PLIST && plist != null)
            {
                if (plist.ContectType==NSDataType.Dictionary)
                {
                    NSDictionary dict = plist.ContentDict;
                    string messageType = dict.TryGetValue("MessageType", string.Empty);
                    
                    switch (messageType)
                    {
                        case "Paired":
                        {
                            // this is a special event sent by iTunesHelper
                            int deviceId = dict.TryGetValue("DeviceID", 0);
                            AMDeviceId device = devices.FindDevice(deviceId);
                            if (device != null)
                            {
                                device.OnPaired();
                            }
                        }
                        break;
                        case "UnPaired":
                        {
                            // this is a special event sent by iTunesHelper, although it seems that iTunes doesn't send it at all in current versions.
                            int deviceId = dict.TryGetValue("DeviceID", 0);
                            AMDeviceId device = devices.FindDevice(deviceId);
                            if (device != null)
                            {
                                device.OnUnPaired();
                            }
                        }
                        break;
                    }                    
                }
            }
            else
            {
                // Other messages with an empty body pass silently, and only non-empty ones are
                // logged; the result stays OK, so reading continues.
                if (header.length > 0)
                {
                    Loger.WriteLine(string.Format("[DC_Listener] Unexpected message type {0} length {1} received!", header.message, header.length), LogLevel.Error);				
                }
            }

            return ret;
        }
        
        /// <summary>
        /// Runs as the PullDevices task on its own client. It sends a list-devices request, and on
        /// an OK reply records the service type and passes every DeviceList entry to AddDevice, so
        /// Attached fires for each device, including ones already listed. A BADVERSION reply while
        /// on version 1 switches to version 0, closes the client and retries; any other failure
        /// returns false.
        /// </summary>
        private static bool DoPullDevices(AsyncTask task, object userState)
        {
            bool bRet = false;
            using (USBMuxdClient usbmuxdClient = new USBMuxdClient(5000))
            {
                while (true)
                {
                    if (!usbmuxdClient.Connect() || !usbmuxdClient.send_list_devices_packet())
                        break;

                    // just to check if we got ok
                    usbmuxd_result code;
                    NSPropertyList plist;

                    if (usbmuxdClient.usbmuxd_get_result(out code, out plist) && code == usbmuxd_result.OK)
                    {
                        NSDictionary dict = plist.ContentDict;

                        if (string.Equals(dict.TryGetValue("ServiceType", string.Empty),
                            "MobileGo", StringComparison.OrdinalIgnoreCase))
                        {
                            DeviceListener.runningServiceType = AppleMobileServiceType.MobileGo;
                        }
                        else
                        {
                            DeviceListener.runningServiceType = AppleMobileServiceType.Apple;
                        }

                        NSArray deviceList = dict["DeviceList"] as NSArray;
                        lock (deviceList.SyncRoot)
                        {
                            foreach (NSDictionary item in deviceList)
                            {
                                NSDictionary properties = (NSDictionary)item["Properties"];
                                // fill the structure
                                usbmuxd_device_record devInfo = new usbmuxd_device_record();
                                devInfo.deviceId = item.TryGetValue("DeviceID", 0);
                                // LocationID is read as a long, narrowed to uint and then
                                // reinterpreted as int, so a value such as 0x80000000 becomes
                                // int.MinValue.
                                devInfo.locationId = (int)(uint)properties.TryGetValue("LocationID", (long)0);
                                // ProductID is narrowed to ushort, which keeps only its low 16
                                // bits.
                                devInfo.productId = (ushort)properties.TryGetValue("ProductID", 0);
                                devInfo.serialNumber = properties.TryGetValue("SerialNumber", string.Empty);

                                AddDevice(devInfo);
                            }
                        }

                        bRet = true;
                        break;
                    }
                    else if (code == usbmuxd_result.BADVERSION)
                    {
                        // see if we need to switch the protocol version
                        if (USBMuxdClient.ProtocolVersion == 1)
                        {
                            // switch back to binary version
                            USBMuxdClient.ProtocolVersion = 0;
                            // Closed before the continue, so the next pass connects and sends the
                            // request again.
                            usbmuxdClient.Close();
                            continue;
                        }
                    }
                    // Reached on BADVERSION under any version other than 1 and on every other
                    // result code, ending with false.
                    break;
                }
            }

            return bRet;
        }
        
        /// <summary>
        /// Returns the live list, not a copy; callers that iterate it should lock Devices.SyncRoot,
        /// which is the lock every change here takes.
        /// </summary>
        public static AMDeviceIdList Devices
        {
            get { return devices; }
        }
        
        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited; each removed
        /// device raises Detached while the list lock is still held.
        /// </summary>
        private static void Cleanup()
        {
            lock (devices.SyncRoot)
            {
                for (int i = devices.Count - 1; i >= 0; i--)
                {
                    // get handle
                    AMDeviceId id = devices[i];
                    // remove from list
                    devices.RemoveAt(i);
                    OnDetached(new AMDeviceListChangeEventArgs(id));
                }
            }
        }

        /// <summary>
        /// Looks for an existing entry first by device id and then by serial number (matched
        /// against PSN or UDID), and creates and adds one only when both lookups fail; an existing
        /// entry is reused unchanged. In every case Attached is raised and matching waits are
        /// completed, so a repeated add event raises Attached again.
        /// </summary>
        private static void AddDevice(usbmuxd_device_record devInfo)
        {
			if (Loger.Contain(LogLevel.Debug))
            Loger.WriteFormat(LogLevel.Debug, "DLAddDevice({0}, {1})", devInfo.serialNumber, devInfo.deviceId);
            
            AMDeviceId newDevice = null;
			lock (devices.SyncRoot)
			{
				newDevice = devices.FindDevice(devInfo.deviceId);
				if (newDevice == null)
				{
					newDevice = devices.FindDevice(devInfo.serialNumber);
				}
				if (newDevice == null)
				{
					newDevice = new AMDeviceId(devInfo.deviceId, devInfo.productId, devInfo.serialNumber, devInfo.locationId);
					devices.Add(newDevice);
				}
			}
			
			// newDevice is never null at this point; the events are raised after the list lock has
			// been released.
			if (newDevice != null)
			{
				OnAttached(new AMDeviceListChangeEventArgs(newDevice));
                NotificationWaitHandles(true, newDevice);
			}
        }

        /// <summary>
        /// Removes the entry with the given id under the list lock; an unknown id is logged and
        /// ignored. Detached is raised before the device is disposed, so handlers receive the
        /// device before Dispose runs.
        /// </summary>
        private static void RemoveDevice(int deviceId)
        {
            AMDeviceId removed = null;
            lock (devices.SyncRoot)
            {
                removed = devices.FindDevice(deviceId);
                if (removed != null)
                    devices.Remove(removed);
                else
                    Loger.WriteLine(string.Format("[DC_Listener] WARNING: got device remove message for handle {0}, but couldn't find the corresponding handle in the device list. This event will be ignored.", deviceId), LogLevel.Error);
            }

            if (removed != null)
            {
				if (Loger.Contain(LogLevel.Debug))
                Loger.WriteFormat(LogLevel.Debug, "DLRemoveDevice({0}, {1})", removed.UDID, removed.Id);

                OnDetached(new AMDeviceListChangeEventArgs(removed));
                removed.Dispose();
            }
        }

        /// <summary>
        /// Reports the service as running when a new client can connect; the connection is closed
        /// right away, and any exception counts as not running. The result is logged at Error level
        /// whether it is true or false.
        /// </summary>
        public static bool DoCheckService()
        {
            bool isRunning = false;
            try
            {
                using (USBMuxdClient usbmuxdClient = new USBMuxdClient(5000))
                {
                    if (usbmuxdClient.Connect())
                    {
                        isRunning = true;
                    }
                    usbmuxdClient.Close();
                }
            }
            catch (Exception e)
            {
                Loger.WriteLine("[DC_Listener] DoCheckService Error: " + e.Message, LogLevel.Error);
            }

            Loger.WriteLine("[DC_Listener] DoCheckService result: " + isRunning.ToString(), LogLevel.Error);
            return isRunning;
        }

        /// <summary>
        /// Starts DoPullDevices as a background task and returns it at once, so the caller can wait
        /// on it or rely on completed.
        /// </summary>
        public static IAsyncTask PullDevices(SyncCompletedHandler completed, object userState)
        {
            AsyncTask task = GetPullDevicesTask(completed, userState);
            task.Start();
            return task;
        }
        
        private static AsyncTask GetPullDevicesTask(SyncCompletedHandler completed, object userState)
        {
            return AsyncTask.NewTask(string.Empty, DoPullDevices, null, completed, userState);
        }
        
        private static void OnAttached(AMDeviceListChangeEventArgs e)
        {
            // Copying the delegate into a local means an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            AMDeviceListChangeEventHandler h = Attached;
            if (h != null)
            {
                h(e);
            }
        }

        private static void OnDetached(AMDeviceListChangeEventArgs e)
        {
            AMDeviceListChangeEventHandler h = Detached;
            if (h != null)
            {
                h(e);
            }
        }

        /// <summary>
        /// Takes a snapshot of the waits under syncObject, then, outside the lock, fires and
        /// removes each wait whose PSN equals the device's PSN or UDID, ignoring case. Working on
        /// the copy lets RemoveWaitHandler change the list during the loop. Only AddDevice calls
        /// this, always with true.
        /// </summary>
        private static void NotificationWaitHandles(bool isConnected, AMDeviceId device)
        {
            DeviceWaitEvent[] array = null;
            lock (syncObject)
                array = waitEvents.ToArray();

            if(array != null && array.Length > 0)
            {
                foreach(var item in array)
                {
                    if (string.Equals(item.PSN, device.PSN, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(item.PSN, device.UDID, StringComparison.OrdinalIgnoreCase))
                    {
                        Loger.WriteLine("[DC_Listener] NotificationWaitHandles wait event: " + device.UDID);
                        item.FireCompleted(isConnected, device);
                        RemoveWaitHandler(item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the wait as a task whose Result is the matched device. If the device is already
        /// listed and IsArrived, the wait completes before this returns and is never stored.
        /// </summary>
        public static IAsyncTask AddWait(string udid, SyncCompletedHandler completed, object userState)
        {
            var item = new DeviceWaitEvent(udid, completed, userState);
            AddWaitHandler(item);

            return item;
        }
        
        private static void AddWaitHandler(DeviceWaitEvent waitEvent)
        {
            lock (syncObject)
            {                
                var dId = devices.FindDevice(waitEvent.PSN);
                if(dId != null && dId.IsArrived)
                {
                    waitEvent.FireCompleted(true, dId);
                    return;
                }// get old device

                waitEvents.Add(waitEvent);
            }
        }

        private static void RemoveWaitHandler(DeviceWaitEvent waitEvent)
        {
            lock (syncObject)
            {                
                waitEvents.Remove(waitEvent);
            }
        }

        public static AppleMobileServiceType RunningServiceType { get { return runningServiceType; } }

        /// <summary>
        /// A pending wait for one serial, completed through FireCompleted by either AddWaitHandler
        /// or NotificationWaitHandles.
        /// </summary>
        private class DeviceWaitEvent : BaseAsyncTask
        {
            private string psn;
            private AMDeviceId deviceId = null;

            public DeviceWaitEvent(string psn, SyncCompletedHandler completed, object userState)
                :base(completed, userState)
            {
                this.psn = psn;
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
            }

            internal void FireCompleted(bool isConnected, AMDeviceId device)
            {
                deviceId = device;
                // AND-ing keeps a success flag that is already false, and a true isConnected
                // leaves the flag as it was.
                IsSuccess &= isConnected;
                Complete();
            }

            public AMDeviceId DeviceId { get { return deviceId; } }
            public string PSN { get { return psn; } }

            /// <summary>
            /// The matched device, or null before the wait completes.
            /// </summary>
            public override object Result
            {
                get { return deviceId; }
            }
        }
        
    }

    /// <summary>
    /// Carries the added or removed device to Attached and Detached handlers.
    /// </summary>
    public class AMDeviceListChangeEventArgs : EventArgs
    {
        private AMDeviceId id;
        
        public AMDeviceListChangeEventArgs(AMDeviceId id)
        {
            this.id = id;
        }
        
        public AMDeviceId Id
        {
            get { return id; }
        }
    }

    /// <summary>
    /// A colletions of Device Ids
    /// </summary>
    public class AMDeviceIdList : List<AMDeviceId>
    {
        /// <summary>
        /// Find a AMDevicId by id
        /// </summary>
        public AMDeviceId FindDevice(int id)
        {
            // Linear scan under the list's SyncRoot that returns the first entry with that Id, or
            // null. Monitor locks are re-entrant, so callers that already hold SyncRoot can call
            // this.
            lock (SyncRoot)
            {
                foreach (var item in this)
                {
                    if (item.Id == id)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Find a device by psn or udid
        /// </summary>
        public AMDeviceId FindDevice(string psn)
        {
            // Same scan, matching PSN or UDID and ignoring case; a null argument matches only an
            // entry whose PSN or UDID is null.
            lock (SyncRoot)
            {
                foreach (var item in this)
                {
                    if (string.Equals(item.PSN, psn, StringComparison.OrdinalIgnoreCase) 
                        || string.Equals(item.UDID, psn, StringComparison.OrdinalIgnoreCase))
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        public object SyncRoot
        {
            // List<T> implements ICollection.SyncRoot explicitly, so this property exposes that
            // single lock object for DeviceListener and callers to share.
            get { return ((System.Collections.ICollection)this).SyncRoot; }
        }
    }
}
