// Stands in for usbmuxd and an iPhone: com.apple.afc over the data folder's Media/. Packets carry a
// 40-byte little-endian header ("CFA6LPAA", entire length, header+parameters length, packet
// number, operation), NUL-terminated paths and 8-byte little-endian numbers; replies are STATUS
// (0x01, code), DATA (0x02), FILE_OPEN_RES (0x0E, handle) or FILE_TELL_RES (0x13, position).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace FakeIPhone
{
    public sealed partial class FakeDevice
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int link(string oldPath, string newPath);

        private void Afc(Stream stream)
        {
            Dictionary<ulong, FileStream> handles = new Dictionary<ulong, FileStream>();
            ulong nextHandle = 1;
            try
            {
                while (true)
                {
                    byte[] header = Wire.ReadExact(stream, 40);
                    if (Encoding.ASCII.GetString(header, 0, 8) != "CFA6LPAA")
                    {
                        throw new IOException("bad AFC magic");
                    }
                    ulong number = BitConverter.ToUInt64(header, 24);
                    ulong op = BitConverter.ToUInt64(header, 32);
                    byte[] p = Wire.ReadExact(stream, (long)BitConverter.ToUInt64(header, 8) - 40);
                    ulong status = 0;
                    ulong replyOp = 1;
                    byte[] data = new byte[0];
                    string what = "op 0x" + op.ToString("x2");
                    FileStream file = null;
                    try
                    {
                        if (((op >= 0x0F && op <= 0x15) || op == 0x1B) && !handles.TryGetValue(BitConverter.ToUInt64(p, 0), out file))
                        {
                            throw new ArgumentException("bad handle");
                        }
                        switch (op)
                        {
                            case 0x03:
                                what = "ReadDir " + Arg(p, 0, 0);
                                string dir = this.AfcPath(Arg(p, 0, 0));
                                if (!Directory.Exists(dir))
                                {
                                    throw File.Exists(dir) ? new ArgumentException() : new FileNotFoundException();
                                }
                                data = Strings(new[] { ".", ".." }.Concat(Directory.EnumerateFileSystemEntries(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)));
                                replyOp = 2;
                                break;
                            case 0x0A:
                                what = "GetFileInfo " + Arg(p, 0, 0);
                                data = Strings(FileInfoStrings(this.AfcPath(Arg(p, 0, 0))));
                                replyOp = 2;
                                break;
                            case 0x0B:
                                what = "GetDeviceInfo";
                                DriveInfo drive = new DriveInfo(this.MediaFolder);
                                data = Strings(new[] { "Model", Wire.Str(this.identity, "ProductType"), "FSTotalBytes", drive.TotalSize.ToString(),
                                    "FSFreeBytes", drive.AvailableFreeSpace.ToString(), "FSBlockSize", "4096" });
                                replyOp = 2;
                                break;
                            case 0x09:
                                what = "MakeDir " + Arg(p, 0, 0);
                                Directory.CreateDirectory(this.AfcPath(Arg(p, 0, 0)));
                                break;
                            case 0x08:
                            case 0x22:
                                what = (op == 0x08 ? "RemovePath " : "RemovePathAndContents ") + Arg(p, 0, 0);
                                string target = this.AfcPath(Arg(p, 0, 0));
                                FileSystemInfo item = new FileInfo(target);
                                if (item.LinkTarget == null && Directory.Exists(target))
                                {
                                    if (op == 0x08 && Directory.EnumerateFileSystemEntries(target).Any())
                                    {
                                        status = 1;
                                        break;
                                    }
                                    Directory.Delete(target, true);
                                }
                                else if (item.LinkTarget != null || item.Exists)
                                {
                                    File.Delete(target);
                                }
                                else
                                {
                                    throw new FileNotFoundException();
                                }
                                break;
                            case 0x18:
                                what = "RenamePath " + Arg(p, 0, 0) + " -> " + Arg(p, 0, 1);
                                string from = this.AfcPath(Arg(p, 0, 0));
                                string to = this.AfcPath(Arg(p, 0, 1));
                                if (Directory.Exists(from))
                                {
                                    Directory.Move(from, to);
                                }
                                else
                                {
                                    File.Move(from, to, true);
                                }
                                break;
                            case 0x1C:
                                what = "MakeLink " + Arg(p, 8, 1) + " -> " + Arg(p, 8, 0);
                                if (BitConverter.ToUInt64(p, 0) == 2)
                                {
                                    File.CreateSymbolicLink(this.AfcPath(Arg(p, 8, 1)), Arg(p, 8, 0));
                                }
                                else if (link(this.AfcPath(Arg(p, 8, 0)), this.AfcPath(Arg(p, 8, 1))) != 0)
                                {
                                    throw new FileNotFoundException();
                                }
                                break;
                            case 0x1E:
                                what = "SetFileModTime " + Arg(p, 8, 0);
                                string timed = this.AfcPath(Arg(p, 8, 0));
                                DateTime time = DateTime.UnixEpoch.AddTicks((long)(BitConverter.ToUInt64(p, 0) / 100));
                                if (Directory.Exists(timed))
                                {
                                    Directory.SetLastWriteTimeUtc(timed, time);
                                }
                                else if (File.Exists(timed))
                                {
                                    File.SetLastWriteTimeUtc(timed, time);
                                }
                                else
                                {
                                    throw new FileNotFoundException();
                                }
                                break;
                            case 0x1D:
                                what = "GetFileHash " + Arg(p, 0, 0);
                                data = SHA1.HashData(File.ReadAllBytes(this.AfcPath(Arg(p, 0, 0))));
                                replyOp = 2;
                                break;
                            case 0x07:
                                what = "Truncate " + Arg(p, 8, 0);
                                using (FileStream truncated = new FileStream(this.AfcPath(Arg(p, 8, 0)), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                                {
                                    truncated.SetLength((long)BitConverter.ToUInt64(p, 0));
                                }
                                break;
                            case 0x0D:
                                ulong mode = BitConverter.ToUInt64(p, 0);
                                what = "FileOpen " + Arg(p, 8, 0) + " mode " + mode;
                                string path = this.AfcPath(Arg(p, 8, 0));
                                if (Directory.Exists(path))
                                {
                                    status = 9;
                                    break;
                                }
                                FileMode[] modes = { FileMode.Open, FileMode.Open, FileMode.OpenOrCreate, FileMode.Create, FileMode.Create, FileMode.Append, FileMode.OpenOrCreate };
                                FileAccess access = mode == 1 ? FileAccess.Read : mode == 3 || mode == 5 ? FileAccess.Write : FileAccess.ReadWrite;
                                file = new FileStream(path, modes[Math.Min(mode, 6)], access, FileShare.ReadWrite | FileShare.Delete);
                                if (mode == 6)
                                {
                                    file.Seek(0, SeekOrigin.End);
                                }
                                handles[nextHandle] = file;
                                data = BitConverter.GetBytes(nextHandle++);
                                replyOp = 0x0E;
                                break;
                            case 0x0F:
                                what = "FileRead";
                                byte[] buffer = new byte[Math.Min(BitConverter.ToUInt64(p, 8), 8UL << 20)];
                                int read = file.Read(buffer, 0, buffer.Length);
                                int total = read;
                                while (read > 0 && total < buffer.Length && (read = file.Read(buffer, total, buffer.Length - total)) > 0)
                                {
                                    total += read;
                                }
                                data = buffer.Take(total).ToArray();
                                replyOp = 2;
                                break;
                            case 0x10:
                                what = "FileWrite";
                                file.Write(p, 8, p.Length - 8);
                                file.Flush();
                                break;
                            case 0x11:
                                what = "FileSeek";
                                file.Seek((long)BitConverter.ToUInt64(p, 16), (SeekOrigin)BitConverter.ToUInt64(p, 8));
                                break;
                            case 0x12:
                                what = "FileTell";
                                data = BitConverter.GetBytes((ulong)file.Position);
                                replyOp = 0x13;
                                break;
                            case 0x14:
                                what = "FileClose";
                                file.Dispose();
                                handles.Remove(BitConverter.ToUInt64(p, 0));
                                break;
                            case 0x15:
                                what = "FileSetSize";
                                file.SetLength((long)BitConverter.ToUInt64(p, 8));
                                break;
                            case 0x1B:
                                what = "FileLock";
                                break;
                            case 0x16:
                            case 0x17:
                            case 0x19:
                            case 0x1A:
                                break;
                            default:
                                status = 15;
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        status = e is FileNotFoundException || e is DirectoryNotFoundException ? 8UL : e is UnauthorizedAccessException ? 10UL
                            : e is ArgumentException ? 7UL : 20UL;
                        replyOp = 1;
                        data = new byte[0];
                    }
                    byte[] head = replyOp == 1 ? BitConverter.GetBytes(status) : replyOp == 2 ? new byte[0] : data;
                    byte[] body = replyOp == 2 ? data : new byte[0];
                    byte[] reply = new byte[40 + head.Length + body.Length];
                    Encoding.ASCII.GetBytes("CFA6LPAA").CopyTo(reply, 0);
                    BitConverter.GetBytes((ulong)reply.Length).CopyTo(reply, 8);
                    BitConverter.GetBytes((ulong)(40 + head.Length)).CopyTo(reply, 16);
                    BitConverter.GetBytes(number).CopyTo(reply, 24);
                    BitConverter.GetBytes(replyOp).CopyTo(reply, 32);
                    head.CopyTo(reply, 40);
                    body.CopyTo(reply, 40 + head.Length);
                    stream.Write(reply, 0, reply.Length);
                    Log("afc", what + " -> " + status);
                }
            }
            finally
            {
                foreach (FileStream f in handles.Values)
                {
                    f.Dispose();
                }
            }
        }

        // An AFC path inside Media/; paths that would leave it are refused.
        private string AfcPath(string path)
        {
            string root = Path.GetFullPath(this.MediaFolder);
            string full = Path.GetFullPath(Path.Combine(root, (path ?? string.Empty).TrimStart('/')));
            if (full != root && !full.StartsWith(root + Path.DirectorySeparatorChar))
            {
                throw new UnauthorizedAccessException();
            }
            return full;
        }

        private static string Arg(byte[] p, int offset, int index)
        {
            string[] parts = Encoding.UTF8.GetString(p, offset, Math.Max(0, p.Length - offset)).Split('\0');
            return index < parts.Length ? parts[index] : null;
        }

        private static byte[] Strings(IEnumerable<string> items)
        {
            return Encoding.UTF8.GetBytes(string.Concat(items.Select(s => s + "\0")));
        }

        private static IEnumerable<string> FileInfoStrings(string path)
        {
            FileSystemInfo info = Directory.Exists(path) && new FileInfo(path).LinkTarget == null ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists && info.LinkTarget == null)
            {
                throw new FileNotFoundException();
            }
            long size = info is FileInfo && info.LinkTarget == null ? ((FileInfo)info).Length : info.LinkTarget != null ? info.LinkTarget.Length : 64;
            long ns = (info.LastWriteTimeUtc - DateTime.UnixEpoch).Ticks * 100;
            List<string> list = new List<string>
            {
                "st_size", size.ToString(), "st_blocks", ((size + 511) / 512).ToString(),
                "st_nlink", info is DirectoryInfo ? (2 + Directory.GetDirectories(path).Length).ToString() : "1",
                "st_ifmt", info.LinkTarget != null ? "S_IFLNK" : info is DirectoryInfo ? "S_IFDIR" : "S_IFREG",
                "st_mtime", ns.ToString(), "st_birthtime", ((info.CreationTimeUtc - DateTime.UnixEpoch).Ticks * 100).ToString()
            };
            if (info.LinkTarget != null)
            {
                list.Add("LinkTarget");
                list.Add(info.LinkTarget);
            }
            return list;
        }
    }
}
