using System;
using System.Collections.Generic;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS.Protocols;
using ZALRELIN.VirtualFS;

namespace ZALRELIN.Device.IOS.FileProtocol
{
    /// <summary>
    /// Chooses backup files by file id, by device directory, by app or app group, and by media type of app files.
    /// </summary>
    public class CustomBackupFilter : ICustomBackupFilter
    {
        private const string AppContainersPath = "/var/mobile/Containers/";

        private readonly Dictionary<string, int> fileIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> dirs = new List<string>();
        private readonly Dictionary<string, int> appIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> appGroupIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private MediaType appMediaTypes;
        private BaseBackupTask backupTask;
        private int takenFiles;

        public CustomBackupFilter()
        {
        }

        /// <summary>
        /// The id of the last file this filter took; the task clears it after the file is received.
        /// </summary>
        public string LastUseFileID { get; set; }

        public void SetBackupTask(BaseBackupTask task)
        {
            this.backupTask = task;
        }

        public void Log()
        {
            string udid = this.backupTask != null && this.backupTask.Device != null ? this.backupTask.Device.UDID : string.Empty;
            Loger.WriteLine(string.Format("CustomBackupFilter({0}) files: {1}; dirs: {2}; apps: {3}; app groups: {4}; app media: {5}; taken: {6}",
                udid,
                string.Join(",", this.fileIds.Keys),
                string.Join(",", this.dirs),
                string.Join(",", this.appIds.Keys),
                string.Join(",", this.appGroupIds.Keys),
                this.appMediaTypes,
                this.takenFiles), LogLevel.Info);
        }

        public void AddFilterFile(string fileId)
        {
            if (!string.IsNullOrEmpty(fileId))
            {
                this.fileIds[fileId] = 1;
            }
        }

        public void AddFilterFiles(params string[] fileIds)
        {
            foreach (string fileId in fileIds)
            {
                this.AddFilterFile(fileId);
            }
        }

        /// <summary>
        /// Takes every file under a device directory. The directory may be a full path ("/var/mobile/...")
        /// or any tail of one ("/mobile/Library/SMS", "Library/Reminders").
        /// </summary>
        public void AddFilterDir(string dir)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }
            string trimmed = dir.Trim('/');
            if (trimmed.Length == 0)
            {
                return;
            }
            string pattern = "/" + trimmed + "/";
            if (!this.dirs.Contains(pattern))
            {
                this.dirs.Add(pattern);
            }
        }

        public void AddFilterDirs(params string[] dirs)
        {
            foreach (string dir in dirs)
            {
                this.AddFilterDir(dir);
            }
        }

        public void AddFilterAppIds(params string[] appIds)
        {
            foreach (string appId in appIds)
            {
                if (!string.IsNullOrEmpty(appId))
                {
                    this.appIds[appId] = 1;
                }
            }
        }

        public void AddFilterAppGroupIds(params string[] groupIds)
        {
            foreach (string groupId in groupIds)
            {
                if (!string.IsNullOrEmpty(groupId))
                {
                    this.appGroupIds[groupId] = 1;
                }
            }
        }

        public void AddFilterAppMediaType(MediaType type)
        {
            this.appMediaTypes |= type;
        }

        public void OnCheckBackupFile(BackupFileEventArgs e)
        {
            if (!e.UseFile && this.IsWanted(e.FileID, e.BackupFileInfo.Domain, e.FileName))
            {
                e.UseFile = true;
            }
        }

        public void OnAfterBackupFile(BackupFileEventArgs e)
        {
            if (e.UseFile)
            {
                this.takenFiles++;
                Loger.WriteLine(string.Format("CustomBackupFilter took {0} ({1})", e.FileName, e.FileID), LogLevel.Debug);
            }
        }

        public bool OnCheckIncBackupFile(MBFileRecord record)
        {
            return this.IsWanted(record.Key, record.Domain, BaseBackupTask.GetDomainFullPath(record.Domain, record.Path));
        }

        private bool IsWanted(string fileId, string domain, string devicePath)
        {
            if (!string.IsNullOrEmpty(fileId) && this.fileIds.ContainsKey(fileId))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(devicePath) && this.dirs.Count > 0)
            {
                string path = "/" + devicePath.Trim('/') + "/";
                foreach (string dir in this.dirs)
                {
                    if (path.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }

            bool isAppFile = false;
            if (!string.IsNullOrEmpty(domain))
            {
                if (this.IsAppDomain(domain))
                {
                    return true;
                }
                isAppFile = domain.StartsWith("AppDomain", StringComparison.Ordinal);
            }

            if (this.appMediaTypes != MediaType.Unknown && !string.IsNullOrEmpty(devicePath))
            {
                isAppFile |= devicePath.StartsWith(AppContainersPath, StringComparison.Ordinal);
                if (isAppFile)
                {
                    string ext = devicePath.GetExtensionWithoutDot().SafeToLower();
                    if (!string.IsNullOrEmpty(ext) && (MediaTypeHelper.MediaTypeByExtension(ext) & this.appMediaTypes) != MediaType.Unknown)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool IsAppDomain(string domain)
        {
            const string appPrefix = "AppDomain-";
            const string pluginPrefix = "AppDomainPlugin-";
            const string groupPrefix = "AppDomainGroup-";
            if (domain.StartsWith(groupPrefix, StringComparison.Ordinal))
            {
                return this.appGroupIds.ContainsKey(domain.Substring(groupPrefix.Length));
            }
            if (domain.StartsWith(appPrefix, StringComparison.Ordinal))
            {
                return this.appIds.ContainsKey(domain.Substring(appPrefix.Length));
            }
            if (domain.StartsWith(pluginPrefix, StringComparison.Ordinal))
            {
                // a plugin's bundle id is its app's id plus a suffix
                string pluginId = domain.Substring(pluginPrefix.Length);
                foreach (string appId in this.appIds.Keys)
                {
                    if (pluginId.StartsWith(appId + ".", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
