// Stand-in for Windows' service control manager. A machine without it has no such service:
// starting or stopping one fails and changes nothing.
using ZALRELIN.Common;

namespace ZALRELIN.Device.Interop
{
    public static class ServiceHelper
    {
        public static IAsyncTask StartService(string serviceName, out bool stateChanged)
        {
            stateChanged = false;
            return NotPresentTask("StartService", serviceName);
        }

        public static IAsyncTask StopService(string serviceName, out bool stateChanged)
        {
            stateChanged = false;
            return NotPresentTask("StopService", serviceName);
        }

        private static IAsyncTask NotPresentTask(string name, string serviceName)
        {
            return AsyncTask.NewTask<string>(name, (task, service) =>
            {
                Loger.WriteLine("[ServiceHelper] service not present: " + service, LogLevel.Info);
                return false;
            }, serviceName, null, null);
        }
    }
}
