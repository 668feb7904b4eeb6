// Stand-in for Windows' driver installer (SetupAPI / DIFx). Processes are real; there is no
// Windows driver store, so no driver is installed and none is uninstalled.
using System;
using System.Diagnostics;
using ZALRELIN.Common;

namespace ZALRELIN.Device.Interop
{
    public static class DriverInstallerUtils
    {
        public static void KillProcess(int processId)
        {
            if (processId <= 0)
            {
                return;
            }

            try
            {
                using (Process process = Process.GetProcessById(processId))
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[DriverInstallerUtils] kill process " + processId + " failed: " + ex.Message, LogLevel.Warning);
            }
        }

        public static void UninstallDriver(string deviceId)
        {
            Loger.WriteLine("[DriverInstallerUtils] no driver installed for " + deviceId, LogLevel.Info);
        }

        public static void RunExe(string fileName)
        {
            try
            {
                using (Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true }))
                {
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("[DriverInstallerUtils] run " + fileName + " failed: " + ex.Message, LogLevel.Warning);
            }
        }
    }
}
