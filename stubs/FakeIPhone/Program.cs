// Stands in for usbmuxd and an iPhone, for machines that have neither. Written from what the
// library's callers send and expect and from public protocol descriptions.
//   dotnet run --project stubs/FakeIPhone -- --socket <path> --data <folder> [--ios <version>] [--locked] [--deny-pairing]
// Clients reach it with USBMUXD_SOCKET_ADDRESS=UNIX:<path>. It runs until killed.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace FakeIPhone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string socket = null;
            string data = null;
            string ios = null;
            bool locked = false;
            bool deny = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--socket": socket = ++i < args.Length ? args[i] : null; break;
                    case "--data": data = ++i < args.Length ? args[i] : null; break;
                    case "--ios": ios = ++i < args.Length ? args[i] : null; break;
                    case "--locked": locked = true; break;
                    case "--deny-pairing": deny = true; break;
                    default:
                        Console.Error.WriteLine("unknown argument: " + args[i]);
                        return 2;
                }
            }
            if (socket == null || data == null)
            {
                Console.Error.WriteLine("usage: FakeIPhone --socket <path> --data <folder> [--ios <version>] [--locked] [--deny-pairing]");
                return 2;
            }
            using (ManualResetEvent stop = new ManualResetEvent(false))
            using (FakeDevice device = new FakeDevice(socket, data, ios, locked, deny))
            using (PosixSignalRegistration term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            using (PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); }))
            {
                device.Start();
                stop.WaitOne();
            }
            return 0;
        }
    }
}
