using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using FakeIPhone;
using Xunit;
using ZALRELIN.Device.Interop;
using ZALRELIN.Device.IOS.Models;
using ZALRELIN.Device.IOS.Protocols;

namespace ZALRELIN.Device.IOS.Tests
{
    // DeviceListener and USBMUXD_SOCKET_ADDRESS are process-wide: the device tests run one at a time.
    [CollectionDefinition("device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    // Starts a FakeDevice on a fresh socket and data folder and joins the library as the example host does.
    internal sealed class Phone
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "zalrelin-tests-" + Environment.ProcessId);

        public static readonly int ImagePort = FreePort();

        public string Dir, Data, UDID;
        public FakeDevice Fake;
        public AsyncTask Host;
        public IOSUSBConnection Connection;
        public bool Ready;
        public readonly List<string> Steps = new List<string>();

        public AMDevice Device
        {
            get { return this.Connection.BaseDevice; }
        }

        // Before BaseConfig is first read: keep the library's folders out of the user's.
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("ZALRELIN_APPDATA", Path.Combine(Root, "appdata"));
            Environment.SetEnvironmentVariable("ZALRELIN_DEVELOPER_IMAGE_URL", "http://127.0.0.1:" + ImagePort + "/");
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Delete(Root);
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The native tools stand-in reads FAKEIPHONE_DATA with getenv, which .NET's SetEnvironmentVariable does not reach.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public static string NewDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Runs body inside a host task against a started FakeDevice; the device and the listener are stopped afterwards.
        public static void Run(Action<Phone> body, string ios = null, bool locked = false, bool denyPairing = false, bool connect = true)
        {
            string dir = NewDir();
            string socket = Path.Combine(dir, "mux.sock");
            Phone phone = new Phone { Dir = dir, Data = Path.Combine(dir, "data") };
            Environment.SetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS", "UNIX:" + socket);
            setenv("FAKEIPHONE_DATA", phone.Data, 1);
            Exception error = null;
            using (FakeDevice fake = phone.Fake = new FakeDevice(socket, phone.Data, ios, locked, denyPairing))
            {
                fake.Start();
                phone.UDID = fake.UDID;
                phone.Host = AsyncTask.NewTask<object>("host", (host, state) =>
                {
                    try
                    {
                        if (connect)
                        {
                            phone.Connect();
                        }
                        body(phone);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    return true;
                }, null, null, null);
                phone.Host.StepChanged += (sender, e) => phone.Steps.Add(e.StepName);
                Task<bool> run = Task.Run(phone.Host.WaitDone);
                bool done = run.Wait(TimeSpan.FromSeconds(90));
                if (!done)
                {
                    phone.Host.Cancel();
                    run.Wait(10000);
                }
                if (phone.Connection != null)
                {
                    phone.Connection.Dispose();
                }
                StopListener();
                Assert.True(done, "the test did not end within 90 s");
            }
            Delete(dir);
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private static void Delete(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
            }
            catch (Exception)
            {
            }
        }

        // Stops DeviceListener and waits until its monitor has ended, so the next test's listener starts clean.
        public static void StopListener()
        {
            AsyncTask monitor = (AsyncTask)typeof(DeviceListener).GetField("monitorTask", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            DeviceListener.Stop();
            if (monitor != null)
            {
                Task.Run(monitor.WaitDone).Wait(10000);
            }
        }

        public void Connect()
        {
            Assert.True(DeviceListener.Start(this.Host), "DeviceListener.Start");
            IAsyncTask wait = DeviceListener.AddWait(this.UDID, null, null);
            Assert.True(this.Host.WaitTaskDone(wait, 15000), "usbmuxd reports the device");
            ((IDisposable)wait).Dispose();
            AMDeviceId id = DeviceListener.Devices.FindDevice(this.UDID);
            // What Windows' device tree would tell the host: a started USB device with the product id usbmuxd reports.
            this.Connection = new IOSUSBConnection(new USBDeviceBaseInfo(id.UDID, id.UDID, new DeviceNodeInfo(id.UDID, id.ProductId, id.UDID)));
            this.Ready = this.Connection.WaitReady(this.Host, WaitReadyState.AllReady, IntPtr.Zero, new ConnectionOptions());
        }

        // Serves the developer-image zip (DeveloperDiskImage.dmg and its .sig) at ZALRELIN_DEVELOPER_IMAGE_URL.
        public static IDisposable ImageServer()
        {
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "DeveloperDiskImage.dmg", "DeveloperDiskImage.dmg.sig" })
                {
                    using (Stream entry = archive.CreateEntry(name).Open())
                    {
                        entry.Write(RandomNumberGenerator.GetBytes(5000));
                    }
                }
            }
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + ImagePort + "/");
            http.Start();
            Task.Run(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c = http.GetContext();
                    c.Response.OutputStream.Write(zip.ToArray());
                    c.Response.Close();
                }
            });
            return http;
        }

        public static bool Done(IAsyncTask task)
        {
            return ((AsyncTask)task).WaitDone();
        }

        public static string FileId(string domain, string path)
        {
            return BackupService.GetBackupFileId(domain, path);
        }
    }
}
