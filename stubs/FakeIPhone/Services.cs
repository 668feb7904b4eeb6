// Stands in for usbmuxd and an iPhone: the small services. com.apple.mobile.screenshotr (DeviceLink;
// a blank PNG of the screen's size), com.apple.mobile.mobile_image_mounter (LookupImage,
// ReceiveBytes then the raw image, MountImage; the mount lasts until the device restarts),
// com.apple.mobile.installation_proxy (Lookup/Browse over Apps.plist),
// com.apple.mobile.diagnostics_relay (Restart detaches and re-attaches, Shutdown detaches) and
// com.apple.mobile.notification_proxy (accepts notifications; Shutdown answers ProxyDeath).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace FakeIPhone
{
    public sealed partial class FakeDevice
    {
        private byte[] mountedSignature;

        private void Screenshotr(Stream stream)
        {
            DeviceLinkHello(stream);
            while (true)
            {
                NSArray message = (NSArray)Wire.ReadPlist(stream);
                NSDictionary body = message.Count > 1 ? message[1] as NSDictionary : null;
                Log("screenshotr", message[0] + " " + Wire.Str(body, "MessageType"));
                if (message[0].ToString() == "DLMessageDisconnect")
                {
                    return;
                }
                if (Wire.Str(body, "MessageType") == "ScreenShotRequest")
                {
                    SendDL(stream, "DLMessageProcessMessage", Wire.Dict("MessageType", "ScreenShotReply", "ScreenShotData", BlankPng(828, 1792)));
                }
            }
        }

        private void ImageMounter(Stream stream)
        {
            byte[] received = null;
            while (true)
            {
                NSDictionary request = (NSDictionary)Wire.ReadPlist(stream);
                string command = Wire.Str(request, "Command");
                NSDictionary reply;
                switch (command)
                {
                    case "LookupImage":
                        byte[] mounted = this.mountedSignature;
                        reply = Wire.Dict("ImagePresent", mounted != null, "ImageSignature", mounted != null ? Wire.Array(mounted) : new NSArray(), "Status", "Complete");
                        break;
                    case "ReceiveBytes":
                        Wire.WritePlist(stream, Wire.Dict("Status", "ReceiveBytesAck"), false);
                        long size = Wire.Long(request, "ImageSize");
                        for (long left = size; left > 0; left -= Math.Min(left, 1 << 20))
                        {
                            Wire.ReadExact(stream, Math.Min(left, 1 << 20));
                        }
                        received = Wire.Data(request, "ImageSignature");
                        reply = Wire.Dict("Status", "Complete");
                        break;
                    case "MountImage":
                        byte[] signature = Wire.Data(request, "ImageSignature");
                        if (received == null || signature == null || !received.SequenceEqual(signature))
                        {
                            reply = Wire.Dict("Error", "ImageMountFailed", "DetailedError", "no image was received with this signature");
                        }
                        else
                        {
                            this.mountedSignature = signature;
                            reply = Wire.Dict("Status", "Complete");
                        }
                        break;
                    case "Hangup":
                        reply = Wire.Dict("Status", "Complete");
                        break;
                    default:
                        reply = Wire.Dict("Error", "UnknownCommand");
                        break;
                }
                Wire.WritePlist(stream, reply, false);
                Log("mobile_image_mounter", command + (reply.ContainsKey("Error") ? " -> " + Wire.Str(reply, "Error") : string.Empty));
                if (command == "Hangup")
                {
                    return;
                }
            }
        }

        private void InstallationProxy(Stream stream)
        {
            while (true)
            {
                NSDictionary request = (NSDictionary)Wire.ReadPlist(stream);
                string command = Wire.Str(request, "Command");
                NSDictionary options = request.ObjectForKey("ClientOptions") as NSDictionary;
                string type = Wire.Str(options, "ApplicationType") ?? "Any";
                NSArray ids = options?.ObjectForKey("BundleIDs") as NSArray;
                NSArray attributes = options?.ObjectForKey("ReturnAttributes") as NSArray;
                List<KeyValuePair<string, NSDictionary>> apps = new List<KeyValuePair<string, NSDictionary>>();
                foreach (KeyValuePair<string, NSObject> app in this.LoadPlist("Apps.plist"))
                {
                    NSDictionary info = (NSDictionary)app.Value;
                    if ((ids == null || ids.Any(i => i.ToString() == app.Key)) && (type == "Any" || type == Wire.Str(info, "ApplicationType")))
                    {
                        NSDictionary shown = new NSDictionary();
                        foreach (KeyValuePair<string, NSObject> item in info)
                        {
                            if (attributes == null || attributes.Any(a => a.ToString() == item.Key))
                            {
                                shown.Add(item.Key, item.Value);
                            }
                        }
                        apps.Add(new KeyValuePair<string, NSDictionary>(app.Key, shown));
                    }
                }
                if (command == "Lookup")
                {
                    NSDictionary result = new NSDictionary();
                    foreach (KeyValuePair<string, NSDictionary> app in apps)
                    {
                        result.Add(app.Key, app.Value);
                    }
                    Wire.WritePlist(stream, Wire.Dict("LookupResult", result, "Status", "Complete"), false);
                }
                else if (command == "Browse")
                {
                    Wire.WritePlist(stream, Wire.Dict("CurrentIndex", 0, "CurrentAmount", apps.Count, "Total", apps.Count,
                        "CurrentList", Wire.Array(apps.Select(a => (object)a.Value).ToArray()), "Status", "BrowsingApplications"), false);
                    Wire.WritePlist(stream, Wire.Dict("Status", "Complete"), false);
                }
                else
                {
                    Wire.WritePlist(stream, Wire.Dict("Error", "UnknownCommand"), false);
                }
                Log("installation_proxy", command + " " + type + " -> " + apps.Count + " apps");
            }
        }

        private void DiagnosticsRelay(Stream stream)
        {
            while (true)
            {
                NSDictionary request = (NSDictionary)Wire.ReadPlist(stream);
                string name = Wire.Str(request, "Request");
                bool known = name == "Restart" || name == "Shutdown" || name == "Goodbye";
                Wire.WritePlist(stream, Wire.Dict("Status", known ? "Success" : "UnknownRequest"), false);
                Log("diagnostics_relay", name);
                if (name == "Restart" || name == "Shutdown")
                {
                    this.PowerCycle(name == "Restart");
                }
                if (name == "Goodbye")
                {
                    return;
                }
            }
        }

        private void NotificationProxy(Stream stream)
        {
            while (true)
            {
                NSDictionary request = (NSDictionary)Wire.ReadPlist(stream);
                string command = Wire.Str(request, "Command");
                Log("notification_proxy", command + " " + Wire.Str(request, "Name"));
                if (command == "Shutdown")
                {
                    Wire.WritePlist(stream, Wire.Dict("Command", "ProxyDeath"), false);
                    return;
                }
            }
        }
    }
}
