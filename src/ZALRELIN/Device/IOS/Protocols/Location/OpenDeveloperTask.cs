/*
 * Uploads a developer disk image to the device and mounts it. It needs an existing image file and
 * a non-null signature, and opens a DeveloperService. It announces the upload with ReceiveBytes
 * and expects a reply containing ReceiveBytesAck. It then streams the file in raw chunks, waits
 * for a reply containing Complete, and sends MountImage with the same signature. It succeeds only
 * if the final reply text has no "Error". A failure at any step returns false, and a DeviceLocked
 * first reply is reported as an error step.
 */
using System;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols.Location;

namespace ZALRELIN.Device.IOS.Protocols.Location
{
    class OpenDeveloperTask : AsyncTask
    {
        private AMDevice device;
        private string developerImage;
        private byte[] SignData;
        public OpenDeveloperTask(AMDevice device, string imagepath, byte[] signdata, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.device = device;
            developerImage = imagepath;
            SignData = signdata;
        }

        protected override bool OnWork(object userstate)
        {
            Loger.WriteLine("Start Enter Developer", LogLevel.Fatal);

            if (!string.IsNullOrEmpty(developerImage)
                && File.Exists(developerImage)
                && SignData != null)
            {
                Serialization.NSDictionary dict = null;

                // The length is taken before the upload, sent as ImageSize, and also bounds the
                // send loop.
                long disklength = new FileInfo(developerImage).Length;
                using (DeveloperService service = new DeveloperService(device))
                {
                    Loger.WriteLine("Enter Developer start service ", LogLevel.Debug);
                    if (service.Start())
                    {
                        Loger.WriteLine("Enter Developer send ", LogLevel.Debug);
                        if (service.SendDevelopSig(SignData, disklength))
                        {
                            Loger.WriteLine("Enter Developer rece: ", LogLevel.Debug);
                            if (service.ReceivePacket(out dict) && dict != null)
                            {
                                // Replies are matched by substring on the dictionary's whole text,
                                // not by key.
                                if (dict.ToString().Contains("DeviceLocked"))
                                {
                                    this.OnStepChanged("DeviceLocked", null, TaskCompletedStatus.Error);
                                    return false;
                                }
                                else if (dict.ToString().Contains("ReceiveBytesAck"))
                                {
                                    // Chunk size in bytes. A 100000-byte image goes out as 32768,
                                    // 32768, 32768 and 1696.
                                    int size = 32768;
                                    using (FileStream stream = new FileStream(developerImage, FileMode.Open, FileAccess.Read))
                                    {
                                        int position = 0;
                                        while (position < disklength)
                                        {
                                            long remain = disklength - position;
                                            long blocklength = remain < size ? remain : size;
                                            byte[] data = new byte[blocklength];
                                            // Read may return fewer bytes than asked, so position
                                            // advances by l. A zero read or a failed send ends the
                                            // loop, and the next reply decides the outcome.
                                            int l = stream.Read(data, 0, (int)blocklength);
                                            if (l > 0 && service.SendRawPacket(data, 0, l, 0))
                                            {
                                                position += l;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        stream.Close();
                                    }
                                    // After the upload the device must answer with text containing
                                    // Complete before the mount request is sent.
                                    if (service.ReceivePacket(out dict) && dict != null)
                                    {
                                        if (dict.ToString().Contains("Complete") && service.SendDevelopDmg(SignData))
                                        {
                                            if (service.ReceivePacket(out dict) && dict != null)
                                            {
                                                // Any reply text without "Error" counts as a
                                                // successful mount.
                                                if (!dict.ToString().Contains("Error"))
                                                {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
