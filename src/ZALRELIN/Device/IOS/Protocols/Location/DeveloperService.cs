/*
 * Wraps the device's com.apple.mobile.mobile_image_mounter service and builds its plist requests
 * for a Developer image. The requests are LookupImage, ReceiveBytes (which announces the signature
 * and byte size before a raw upload) and MountImage. Each method only sends and reports whether
 * the send succeeded; callers read replies with ReceivePacket. OpenDeveloperTask uses the order
 * SendDevelopSig, then the raw image bytes, then SendDevelopDmg.
 */
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Protocols.Location
{
    public class DeveloperService : Service
    {
        private AMDevice device;
        public DeveloperService(AMDevice device)
            : base(device, "com.apple.mobile.mobile_image_mounter")
        {
            this.device = device;
        }
        public bool LookupDevelop()
        {
            Serialization.NSDictionary options = new Serialization.NSDictionary();
            options.Add("Command", "LookupImage");
            options.Add("ImageType", "Developer");
            return SendPacket(PListHelper.ToPlist(options));
        }
        public bool SendDevelopDmg(byte[] dmgSign)
        {
            Serialization.NSDictionary options = new Serialization.NSDictionary();
            options.Add("Command", "MountImage");
            // The mount request names a fixed path on the device rather than the local file path
            // of the image.
            options.Add("ImagePath", "/private/var/mobile/Media/PublicStaging/staging.dimage");
            options.Add("ImageSignature", dmgSign);
            options.Add("ImageType", "Developer");

            return SendPacket(PListHelper.ToPlist(options));
        }

        public bool SendDevelopSig(byte[] dmgSign, long dmgsize)
        {
            Serialization.NSDictionary options = new Serialization.NSDictionary();
            options.Add("Command", "ReceiveBytes");
            options.Add("ImageSignature", dmgSign);
            // ImageSize must equal the number of raw bytes the caller then streams.
            options.Add("ImageSize", dmgsize);
            options.Add("ImageType", "Developer");

            return SendPacket(PListHelper.ToPlist(options));
        }
    }
}
