/*
 * Moves a device into or out of developer mode. Leaving developer mode is only a soft reboot.
 * Entering it picks an archive name from the device's product version and downloads that archive
 * into the app-data Developer folder if it is not already there. It then unzips the archive and
 * reads DeveloperDiskImage.dmg.sig into memory. Next it runs CheckDeveloperTask, and if no image
 * is mounted and the device is not locked, it runs OpenDeveloperTask with the extracted image path
 * and the signature. Progress weights are 0.8 for fetching, 0.1 for the check and the remainder
 * for mounting.
 */
using System;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols.Location;

namespace ZALRELIN.Device.IOS.Protocols.Location
{
    public class DeveloperModeTask : AsyncTask
    {
        private AMDevice device;
        private DeveloperDo type;
        /// <summary>
        /// Set by GetDeveloperActiveFile just before unzipping and read later by OnWork, so the
        /// file step must run before OpenDeveloperTask is built.
        /// </summary>
        private string DeveloperDiskImagePath;

        public DeveloperModeTask(AMDevice device, DeveloperDo type, SyncCompletedHandler complete, object userstate)
            : base(complete, userstate)
        {
            this.device = device;
            this.type = type;
        }

        protected override bool OnWork(object userstate)
        {
            Loger.WriteLine("Start Developer Mode Task ", LogLevel.Fatal);

            // OutDeveloper does no image work. Every other value takes the mount path below.
            if (type == DeveloperDo.OutDeveloper)
            {
                Loger.WriteLine("End Developer Mode Task ", LogLevel.Fatal);
                return device.Reboot(DeviceShutdownKind.SoftReboot);
            }
            byte[] bydmgsign = null;
            bool ret = false;
            // The mount path is tried only when the signature file was extracted and read. Without
            // it the method returns false with no device contact.
            if (GetDeveloperActiveFile(0.8, out bydmgsign) && bydmgsign != null)
            {
                CheckDeveloperTask checkdeveloper = new CheckDeveloperTask(device, null, null);
                // If an image is already mounted, ret is true here and nothing is uploaded.
                ret = ExecuteTask(checkdeveloper, 0.1);
                if (!ret)
                {
                    // A locked device is reported as an error step and stops the task, because
                    // mounting would be refused as well.
                    if (checkdeveloper.ErrorText.Contains("DeviceLocked") && checkdeveloper.ErrorCode == -31)
                    {
                        this.OnStepChanged("DeviceLocked", null, TaskCompletedStatus.Error);
                        return false;
                    }
                    else if (bydmgsign != null)
                    {
                        // The mount step gets whatever weight is left after the 0.8 and 0.1
                        // already used.
                        OpenDeveloperTask openTask = new OpenDeveloperTask(device, DeveloperDiskImagePath, bydmgsign, null, null);
                        if (ExecuteTask(openTask, this.RemainWeight))
                        {
                            ret = true;
                        }
                    }
                }
            }
            Loger.WriteLine("End Developer Mode Task :" + ret.ToString(), LogLevel.Fatal);
            return ret;
        }

        /// <summary>
        /// Returns true only when the archive exists locally, unzips, and yields a .sig file that
        /// was read into bydmgsign. Any exception is logged and turns the result into false, with
        /// bydmgsign possibly still null.
        /// </summary>
        bool GetDeveloperActiveFile(double stepweight, out byte[] bydmgsign)
        {
            bool ret = false;
            bydmgsign = null;
            Loger.WriteLine("Start get active files", LogLevel.Fatal);
            try
            {
                string zipname = GetActiveFileName();
                string activeDirecotry = System.IO.PathUtils.Combine(Configuration.BaseConfig.MyAppDataPath, "Developer");
                Loger.WriteLine("Active dir is: " + activeDirecotry, LogLevel.Fatal);

                if (!Directory.Exists(activeDirecotry))
                {
                    Directory.CreateDirectory(activeDirecotry);
                }

                string zipfilename = System.IO.PathUtils.Combine(activeDirecotry, zipname);

                if (!string.IsNullOrEmpty(zipfilename))
                {
                    // A cached archive is reused; a download happens only when the file is
                    // missing.
                    if (!File.Exists(zipfilename))
                    {
                        bool download = false;
                        int index = 0;
                        // The URL is the configured base plus the archive name, for example the
                        // base followed by "12.2-12.4.zip".
                        string activeUrl = Configuration.BaseConfig.Instance.DeveloperImageUrl + zipname;

                        // At most three attempts. A cancelled download ends the loop at once
                        // instead of retrying.
                        while (!download && index < 3)
                        {
                            index++;
                            Loger.WriteLine("Download active files :" + index, LogLevel.Fatal);

                            Loger.WriteLine("Download Active File times is: " + index, LogLevel.Fatal);
                            Tasks.Download.IDownloadFileTask download_task = Tasks.Download.DownloadServices.Instance.Tasks.Add(
                                activeDirecotry, zipname, activeUrl, string.Empty, Tasks.Download.DownloadFileExistBehavior.Overwrite, null);

                            download = this.ExecuteTask(download_task, "Download", TaskStep.Start, zipname, stepweight);
                            if (!download)
                            {
                                Loger.WriteLine("Download developer active files failed: " + ErrorText, LogLevel.Error);
                            }

                            if (download_task.IsCancelled)
                            {
                                break;
                            }

                            // Only the first attempt carries progress weight, so retries do not
                            // add to the task's total.
                            stepweight = 0;
                        }
                        // The failure is reported, but the method still goes on to the existence
                        // check below.
                        if (!download)
                        {
                            OnStepChanged("DownloadDeveloperMode", this.ErrorText, TaskCompletedStatus.Error);
                        }
                    }
                    if (File.Exists(zipfilename))
                    {
                        Loger.WriteLine("Start Unzip active files", LogLevel.Fatal);
                        // Old extracted files are deleted before unzipping, so any .sig or .dmg
                        // found afterwards came from this archive.
                        string downloadfilesign = System.IO.Path.Combine(activeDirecotry, "DeveloperDiskImage.dmg.sig");
                        if (File.Exists(downloadfilesign))
                        {
                            File.Delete(downloadfilesign);
                        }
                        DeveloperDiskImagePath = System.IO.Path.Combine(activeDirecotry, "DeveloperDiskImage.dmg");
                        if (File.Exists(DeveloperDiskImagePath))
                        {
                            File.Delete(DeveloperDiskImagePath);
                        }
                        ZipHelper.UnZipFile(zipfilename);
                        Loger.WriteLine("End Unzip active files", LogLevel.Fatal);
                        // The code expects the archive to unpack DeveloperDiskImage.dmg and its
                        // .sig into activeDirecotry. If the .sig is absent, ret stays false.
                        if (File.Exists(downloadfilesign))
                        {
                            Loger.WriteLine("Start read active files", LogLevel.Fatal);
                            using (FileStream input = new FileStream(downloadfilesign, FileMode.Open, FileAccess.Read))
                            {
                                // The whole signature is read into one buffer with a single Read,
                                // sized by the file length cast to int.
                                bydmgsign = new byte[input.Length];
                                input.Read(bydmgsign, 0, (int)input.Length);
                                input.Close();
                                ret = true;
                            }
                            Loger.WriteLine("End read active files", LogLevel.Fatal);

                            OnStepChanged("Unzip active files", ret, ret ? TaskCompletedStatus.Done : TaskCompletedStatus.Error);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("GetDeveloperActiveFile failed: ", ex);
                ret = false;
            }
            Loger.WriteLine("End get active files", LogLevel.Fatal);
            return ret;
        }

        /// <summary>
        /// Maps the device's major.minor version to an archive name. The patch number is dropped,
        /// so 12.4.1 becomes Version(12,4). Worked cases: 13.0 gives "13.0.zip", 8.4 gives
        /// "7.0-9.0.zip", 6.1 gives "6.1.zip", and 14.2 falls through to "14.2.zip".
        /// </summary>
        string GetActiveFileName()
        {
            string name = "13.0.zip";


            Version activeFileVersion = new Version(device.Info.ProductVersion.Major, device.Info.ProductVersion.Minor);



            if (activeFileVersion == new Version(13, 0))
            {
                name = "13.0.zip";
            }
            else if (device.Info.ProductVersion.Major == 12 && device.Info.ProductVersion.Minor >= 2)
            {
                name = "12.2-12.4.zip";
            }
            else if (activeFileVersion == new Version(12, 1))
            {
                name = "12.1.zip";
            }
            else if (activeFileVersion == new Version(12, 0))
            {
                name = "12.0.zip";
            }
            else if (activeFileVersion == new Version(11, 4))
            {
                name = "11.4.zip";
            }
            else if (activeFileVersion == new Version(11, 3))
            {
                name = "11.3.zip";
            }
            else if (activeFileVersion == new Version(11, 2))
            {
                name = "11.2.zip";
            }
            else if (activeFileVersion == new Version(11, 1))
            {
                name = "11.1.zip";
            }
            else if (activeFileVersion == new Version(11, 0))
            {
                name = "11.0.zip";
            }
            else if (activeFileVersion == new Version(10, 3))
            {
                name = "10.3.zip";
            }
            else if (activeFileVersion == new Version(10, 2))
            {
                name = "10.2.zip";
            }
            else if (activeFileVersion == new Version(10, 1))
            {
                name = "10.1.zip";
            }
            else if (activeFileVersion == new Version(10, 0))
            {
                name = "10.0.zip";
            }
            else if (activeFileVersion == new Version(9, 3))
            {
                name = "9.3.zip";
            }
            else if (activeFileVersion == new Version(9, 2))
            {
                name = "9.2.zip";
            }
            else if (activeFileVersion == new Version(9, 1))
            {
                name = "9.1.zip";
            }
            else if (activeFileVersion >= new Version(7, 0) && activeFileVersion <= new Version(9, 0))
            {
                name = "7.0-9.0.zip";
            }

            else if (activeFileVersion >= new Version(6, 1) && activeFileVersion < new Version(7, 0))
            {
                name = "6.1.zip";
            }
            else if (activeFileVersion == new Version(6, 0))
            {
                name = "6.0.zip";
            }
            else if (activeFileVersion >= new Version(5, 1) && activeFileVersion < new Version(6, 0))
            {
                name = "5.1.zip";
            }
            else if (activeFileVersion == new Version(5, 0))
            {
                name = "5.0.zip";
            }
            else
            {
                name = String.Format("{0}.{1}.zip", activeFileVersion.Major, activeFileVersion.Minor);
            }

            return name;
        }
    }
}
