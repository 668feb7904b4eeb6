/*
 * Runs a selective device backup: filters, content-type flags and app IDs are registered before
 * the task starts, and the overrides then decide for each manifest record and each transferred
 * file whether it is kept. AddContentFilter ORs flags into contentTypes and fills one shared
 * filter with version-dependent ID strings and directories. OnPreExecute binds every registered
 * filter to this task and turns app-related flags into container directories found by looking each
 * app up on the device. A file is kept when a filter accepts it or, with any AllAppFiles bit set,
 * when its app path has a wanted media extension.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ZALRELIN.Serialization;
using ZALRELIN.Device.IOS.Protocols;
using System.Diagnostics;
using ZALRELIN.Device.IOS.FileProtocol;
using ZALRELIN.Tasks;
using ZALRELIN.Common;
using ZALRELIN.VirtualFS;

namespace ZALRELIN.Device.IOS.Protocols
{
	//使用CustomBackupFilter类备份multipleDomains的备份文件
	internal class CustomBackupTask : BackupTask, ICustomBackupTask
	{
        /// <summary>
        /// Created lazily by the first AddContentFilter call and appended to filters; every content
        /// flag and app ID loads its rules into this single instance.
        /// </summary>
        private CustomBackupFilter contentFilter;
        /// <summary>
        /// Union of every flag passed to AddContentFilter; OnPreExecute reads it to pick app IDs,
        /// and both check overrides test its AllAppFiles bits.
        /// </summary>
        private CustomContentTypes contentTypes = 0;
        /// <summary>
        /// Tried in insertion order by both check overrides; the first filter that accepts an item
        /// wins and the rest are skipped.
        /// </summary>
        private List<CustomBackupFilter> filters = new List<CustomBackupFilter> { };
        /// <summary>
        /// Used as a set of lowercase extensions, filled in OnPreExecute, that IsNeedAppFile
        /// requires for music, video-call and document types.
        /// </summary>
        Dictionary<string, int> includeExtensionDict = new Dictionary<string, int> { };
        /// <summary>
        /// Keyed by FileID, so a repeated FileID replaces the earlier entry.
        /// </summary>
        Dictionary<string, BackupedFileInfo> backupedfiles = new Dictionary<string, BackupedFileInfo> { };
        /// <summary>
        /// Union of the app media types chosen by the AppPhotos, AppVideos and AppDocuments flags;
        /// IsNeedAppFile accepts only extensions whose type overlaps it.
        /// </summary>
        MediaType filterAppMediaTypes;

        public CustomBackupTask(AMDevice device, IMutableDirectoryInfo source, AppleBackupOptions options, SyncCompletedHandler completed, object userState, bool bBackupCheck = true)
			: base(device, source, options, completed, userState, bBackupCheck)
		{
			// Set after the base constructor has run, so this value replaces whatever the base
			// assigned.
			this.isFullBackup = false;
		}

        public void AddFilter(ICustomBackupFilter filter)
        {
            // The cast means any ICustomBackupFilter that is not a CustomBackupFilter throws
            // InvalidCastException here, before the task runs.
            this.filters.Add((CustomBackupFilter)filter);
        }
        public void AddContentFilter(CustomContentTypes types)
        {
			// Flags accumulate across calls, so two calls with A and then B leave contentTypes
			// equal to A | B; they must be added before the task starts, because OnPreExecute
			// reads them.
			this.contentTypes |= types;
			// Only the major version is compared below, except in the alarm branch, which also
			// needs the full 9.3.0 boundary.
			var version = device.Info.ProductVersion.Major;

			// The shared filter is created and registered once, so later calls, including
			// AddFilterAppId's call with None, only add rules to it.
			if (this.contentFilter == null)
			{
                this.contentFilter = new CustomBackupFilter();
                filters.Add(this.contentFilter);
            }

            if ((types & CustomContentTypes.Accounts) == CustomContentTypes.Accounts)
            {
                this.contentFilter.AddFilterFiles(
                    "943624fd13e27b800cc6d9ce1100c22356ee365c");
            }
            if ((types & CustomContentTypes.Contacts) == CustomContentTypes.Contacts)
            {
                this.contentFilter.AddFilterFiles(
                    "31bb7ba8914766d4ba40d6dfb6113c8b614be442",
                    "cd6702cea29fe89cf280a76794405adb17f9a0ee",
                    "943624fd13e27b800cc6d9ce1100c22356ee365c");
            }
            if ((types & CustomContentTypes.Messages) == CustomContentTypes.Messages)
            {
                this.contentFilter.AddFilterFiles(
                    "3d0d7e5fb2ce288813306e4d4636395e047a3d28",
                    "bf302f8b0bef8211937703e95c64e0f61a9a87fc"
					);

                this.contentFilter.AddFilterDir("/mobile/Library/SMS");
            }
            if ((types & CustomContentTypes.CallLogs) == CustomContentTypes.CallLogs)
            {
                // Major 8 and above uses one call-log ID and earlier versions another, so a device
                // on 7.1 gets the second string.
                if (device.Info.ProductVersion.Major >= 8)
                {
                    this.contentFilter.AddFilterFiles("5a4935c78a5255723f707230a451d79c540d2741");
                }
                else
                {
                    this.contentFilter.AddFilterFiles("2b2b0084a1bc3a5ac8c27afdf14afb42c61a19ca");
                }
            }
            if ((types & CustomContentTypes.BlockedList) == CustomContentTypes.BlockedList)
            {
                this.contentFilter.AddFilterFiles("87e0d90ff42cd4c7453134571403103fb97af437");
            }

            // Calendar or Reminders selects the same pair of IDs; Reminders also adds a directory
            // from major 13 on.
            if ((types & (CustomContentTypes.Calendar)) == CustomContentTypes.Calendar
                || (types&(CustomContentTypes.Reminders))==CustomContentTypes.Reminders)
            {
                this.contentFilter.AddFilterFiles(
                    "2041457d5fe04d39d0ab481178355df6781e6858",
                    "22dc6d0528dc77378deefacf22b20f1a761c8c2d"
					);
            }

			if ((types & (CustomContentTypes.Reminders)) == CustomContentTypes.Reminders)
			{
				this.contentFilter.AddFilterFiles(
					"2041457d5fe04d39d0ab481178355df6781e6858",
					"22dc6d0528dc77378deefacf22b20f1a761c8c2d"
					);
				if (version >= 13)
				{
					contentFilter.AddFilterDirs("Library/Reminders");
				}
			}

			if ((types & CustomContentTypes.BrowserMark) == CustomContentTypes.BrowserMark)
            {
                this.contentFilter.AddFilterFiles(
                    "d1f062e2da26192a6625d968274bfda8d07821e4"
					);
            }
            if ((types & (CustomContentTypes.Cookies)) == CustomContentTypes.Cookies)
            {
                this.contentFilter.AddFilterFile("fdda2f81cc0b838dc00e3050b14da7ef2d835f3c");
            }

            if ((types & CustomContentTypes.SafariCache) == CustomContentTypes.SafariCache)
            {
                this.contentFilter.AddFilterDirs("Library/Safari/Thumbnails", "Library/Caches/Safari", "Library/Caches/com.apple.mobilesafari");
            }
            if ((types & CustomContentTypes.BrowserHistory) == CustomContentTypes.BrowserHistory)
            {
                // Three version bands, major 8 and above, exactly 7, and below 7, each with its
                // own ID; OnPreExecute also adds an app ID for this flag.
                if (version >= 8)
                {
                    this.contentFilter.AddFilterFile("e74113c185fd8297e140cfcf9c99436c5cc06b57");
                }
                else if (version >= 7)
                {
                    this.contentFilter.AddFilterFile("ed50eadf14505ef0b433e0c4a380526ad6656d3a");
                }
                else
                {
                    this.contentFilter.AddFilterFile("1d6740792a2b845f4c1e6220c43906d7f0afe8ab");
                }
            }
			
			if ((types & (CustomContentTypes.AlarmClock)) == CustomContentTypes.AlarmClock)
            {
                // Checked newest first so each device matches one band: a device at 9.2.1 has
                // major 9, fails the 12 test and the 9.3.0 test, and takes the third ID, while
                // 9.3.0 through 11.x take the second.
                if (version >= 12)
                {
                    this.contentFilter.AddFilterFile("cc723e4537a6d5120fb720dda7dd18b10f3f4a97");
                }
                else if (device.Info.ProductVersion >= new Version(9, 3, 0))
                {
                    this.contentFilter.AddFilterFile("10d00bb4c9eddd89f462d1d19a1e0b352870d738");
                }
				else if (version >= 9)
				{
					this.contentFilter.AddFilterFile("38a7bc2f8af43c0fbe14088e46608261a45868c0");
                }
                else if (version >= 7)
                {
                    this.contentFilter.AddFilterFile("d17178b36c7ed04b7da6802ac579c9bb5edc4892");
                }
                else
                {
                    this.contentFilter.AddFilterFile("40f85bf64e662a9fad385d4ae4c56352a2355443");
                }

                // Added for every version on top of the band-specific ID above.
                this.contentFilter.AddFilterFile("f30d6ef41c65177e0d949cbbefa7e114bb39a212");
            }

            if ((types & CustomContentTypes.Notes) == CustomContentTypes.Notes)
            {
                // Major 9 and above adds one more ID beside the always-added one below, and
                // OnPreExecute adds the notes app ID for the same versions.
                if (version >= 9)
                {
                    this.contentFilter.AddFilterFile("4f98687d8ab0d6d1a371110e6b7300f6e465bef2");
                }
                this.contentFilter.AddFilterFile("ca3bc056d4da0bbf88b5fb3be254f3b7147e639c");
            }

            // Unlike most flag tests here, this one passes when any Photos bit is set rather than
            // all of them.
            if ((types&CustomContentTypes.Photos)!=0)
            {
                this.contentFilter.AddFilterFile("12b144c0bd44f2b3dffd9186d3f9c05b917cee25");
                this.contentFilter.AddFilterDirs(
                    "/mobile/Media/DCIM/",
                    "/mobile/Media/PhotoData/Thumbnails/",
                    "/mobile/Media/PhotoData/Metadata/",
                    "/mobile/Media/PhotoData/Mutations/"
                    );
            }

            if ((types & CustomContentTypes.Recordings) == CustomContentTypes.Recordings)
            {
                this.contentFilter.AddFilterFile("303e04f2a5b473c5ca2127d65365db4c3e055c05");
                // Recordings rules grow with the version: major 12 adds one ID, major 15 adds a
                // library directory and another ID, and the media directory below is added for all
                // versions.
                if (version >= 12)
                {
                    this.contentFilter.AddFilterFile("d772584b01fa324f5e88f2775869130f56a46e02");
                }
                
                if (version >= 15)
                {
                    this.contentFilter.AddFilterDirs("/mobile/Library/Recordings");
                    this.contentFilter.AddFilterFile("b39e461eaa52a8cc6117e343be5f7abc6bd9fca4");
                }

                this.contentFilter.AddFilterDir("/mobile/Media/Recordings");
			}

			if ((types & (CustomContentTypes.Ringtones)) == CustomContentTypes.Ringtones)
			{
				this.contentFilter.AddFilterFile("662bc19b13aecef58a7e855d0316e4cf61e2642b");
			}

			if ((types & (CustomContentTypes.Voicemail)) == CustomContentTypes.Voicemail)
            {      
                this.contentFilter.AddFilterFile("992df473bbb9e132f4b3b6e4d33f72171e97bc7a");
                this.contentFilter.AddFilterDir("/mobile/Library/Voicemail");
            }
            if ((types & CustomContentTypes.Wallpaper) == CustomContentTypes.Wallpaper)
            {
                this.contentFilter.AddFilterFiles(
                    "662bc19b13aecef58a7e855d0316e4cf61e2642b",
                    "e779d740418fb576d2361bfbfa38dc20527c82df",
                    "b97b0c3bc8a6bb221d0849b450fbd92b5d06a301",
                    "0c371b8c5e4b666e1f09053b29c3a2d434b2e2d9"
                    );
            }
            if ((types & CustomContentTypes.Photos) == CustomContentTypes.Photos)
            {
                this.contentFilter.AddFilterFiles(
                    "12b144c0bd44f2b3dffd9186d3f9c05b917cee25"
                    );
                this.contentFilter.AddFilterDirs(
                    "Media/DCIM",
                    "Media/PhotoData"
                    );
            }

            if ((types & CustomContentTypes.Location) == CustomContentTypes.Location)
            {
                this.contentFilter.AddFilterFiles(
                    "12b144c0bd44f2b3dffd9186d3f9c05b917cee25");
            }

            if ((types & CustomContentTypes.MDMFile) == CustomContentTypes.MDMFile)
            {
                this.contentFilter.AddFilterFiles(
                    "1e6c0783f9b33d00b152067a0661c8fc8841073f"
                    );
            }
            if ((types & CustomContentTypes.Keychains) == CustomContentTypes.Keychains)
            {
                this.contentFilter.AddFilterFiles(
                    "51a4616e576dd33cd2abadfea874eb8ff246bf0e"
					);
            }
            if ((types & CustomContentTypes.AppPhotos) == CustomContentTypes.AppPhotos)
            {
                // Each app-media flag both extends filterAppMediaTypes, used by IsNeedAppFile for
                // the AllAppFiles fallback, and registers the type on the shared filter.
                this.filterAppMediaTypes |= MediaType.Image;
                this.contentFilter.AddFilterAppMediaType(MediaType.Image);
            }
            if ((types & CustomContentTypes.AppVideos) == CustomContentTypes.AppVideos)
            {
                this.filterAppMediaTypes |= MediaType.Video;
                this.contentFilter.AddFilterAppMediaType(MediaType.Video);
            }
            if ((types & CustomContentTypes.AppDocuments) == CustomContentTypes.AppDocuments)
            {
                this.filterAppMediaTypes |= MediaType.Document;
                this.contentFilter.AddFilterAppMediaType(MediaType.Document);
            }
        }

        /// <summary>
        /// Used as a set of app IDs, so adding the same ID twice leaves one entry and one lookup in
        /// OnPreExecute.
        /// </summary>
        Dictionary<string, int> filterAppIds = new Dictionary<string, int> { };
        public void AddFilterAppId(string appId)
        {
            filterAppIds[appId] = 1;
            // Ensures the shared filter exists before AddAppContent writes to it.
            AddContentFilter(CustomContentTypes.None);
        }

        protected override void OnPreExecute()
		{
			base.OnPreExecute();

            // Every registered filter gets a reference to this task before any check runs.
            foreach(var i in this.filters)
            {
                i.SetBackupTask(this);
            }

            // Split with no arguments breaks on whitespace, giving the twelve lowercase extensions
            // IsNeedAppFile accepts for document-like types.
            var docTypes = "txt pdf doc docx xls xlsx ppt pptx numbers pages key zip".Split();
            foreach(var i in docTypes)
            {
                this.includeExtensionDict[i] = 1;
            }

            // Each app-related flag maps to one fixed app ID; IDs are only collected here, and the
            // lookups happen in the loop at the end.
            if ((contentTypes & CustomContentTypes.WeChat) == CustomContentTypes.WeChat)
            {
                AddFilterAppId("com.tencent.xin");
            }
            if ((contentTypes & CustomContentTypes.WhatsApp) == CustomContentTypes.WhatsApp)
            {
                AddFilterAppId("net.whatsapp.WhatsApp");
            }

            if ((contentTypes & CustomContentTypes.WABusiness) == CustomContentTypes.WABusiness)
            {
                AddFilterAppId("net.whatsapp.WhatsAppSMB");
            }

            if ((contentTypes & CustomContentTypes.Line) == CustomContentTypes.Line)
            {
                AddFilterAppId("jp.naver.line");
            }
            if ((contentTypes & CustomContentTypes.Kik) == CustomContentTypes.Kik)
            {
                AddFilterAppId("com.kik.chat");
            }
            if ((contentTypes & CustomContentTypes.Viber) == CustomContentTypes.Viber)
            {
                AddFilterAppId("com.viber");
            }
            if ((contentTypes & CustomContentTypes.FacebookMessenger) == CustomContentTypes.FacebookMessenger)
            {
                AddFilterAppId("com.facebook.messenger");
            }
            if ((contentTypes & CustomContentTypes.BrowserHistory) == CustomContentTypes.BrowserHistory)
            {
                AddFilterAppId("com.apple.mobilesafari");
            }
            // The notes app ID is added only from major 9, matching the extra notes ID in
            // AddContentFilter.
            if (device.Info.ProductVersion.Major >= 9 &&(contentTypes & CustomContentTypes.Notes) == CustomContentTypes.Notes)
            {
                AddFilterAppId("com.apple.mobilenotes");
            }
            // Runs after all IDs are gathered, so each distinct app, including IDs added before
            // the task started, is looked up once.
            foreach (var appId in this.filterAppIds.Keys)
            {
                AddAppContent(appId);
            }
        }
        protected override bool OnWork(object workUserState)
        {
            Loger.Trace(string.Format("CustomBackupTask Contents:{0}",this.contentTypes.ToString()));
            foreach(var filter in this.filters)
            {
                filter.Log();
            }
            // The manifest is prepared before base.OnWork runs, so the base work starts from it.
            RebuildMbdbFile();
            return base.OnWork(workUserState);
        }
        /// <summary>
        /// Writes, next to the manifest, a copy listing only regular-file records whose backup file
        /// is already present in source; its name is the manifest path with _exists appended. A
        /// missing manifest does nothing, and any failure is logged and swallowed.
        /// </summary>
        private void BuildBackupedManifest()
        {
            try
            {
                var path = BackupManifestDB.GetManifestFileInfo(device, source, false);
                using (var db = BackupManifestDB.Create(path, false))
                {
                    if (db.Exists)
                    {
                        try
                        {
                            Dictionary<string, MBFileRecord> fileMap = new Dictionary<string, MBFileRecord> { };

                            foreach (var i in db.Files)
                            {
                                // Both tests must pass: non-file records are skipped, and so are
                                // records whose data file is absent from source.
                                if (i.Value.FileType == MbdbFileType.File
                                    && source.GetFile(GetBackupFilePath(i.Key)).Exists)
                                {
                                    fileMap[i.Key] = i.Value;
                                }
                            }

                            var tempDesFile = source.GetFile(source.PathUtils.AppendFileName(path.FullName, "_exists"));
                            this.ExecuteTask(MbdbFileRebuildTask.GetRebuildTask(tempDesFile, fileMap.Values, false), 0);

                        }
                        catch (Exception ex)
                        {
                            Loger.WriteLine("Parse mbdb error: ", ex);
                        }
					}
                }
            }
			catch(Exception ex)
			{
				Loger.WriteLine("BuildBackupedManifest faild:", ex);
            }
        }
        /// <summary>
        /// Registers the app ID, runs a device lookup synchronously, and adds the app's data
        /// container, each group container and each declared application group ID to the shared
        /// filter. If the lookup fails or the result has no container, only the ID is registered.
        /// </summary>
        private void AddAppContent(string appId)
        {
            contentFilter.AddFilterAppIds(appId);
            LookupAppTask task = new LookupAppTask(device, appId, null, null);
            if (this.ExecuteTask(task, 0))
            {
                // The lookup result is nested under LookupResult/<appId>; a missing entry falls
                // back to an empty dictionary.
                var appInfo = task.AppInfo.TryGetDict(string.Format("LookupResult/{0}", appId), NSDictionary.Empty);
                if (appInfo != null)
                {
                    // RemoveStart drops the /private prefix from the container path; without a
                    // container the group containers and entitlements are skipped too.
                    var container = appInfo.TryGetString("Container").RemoveStart("/private");
                    if (!string.IsNullOrEmpty(container))
                    {
                        this.contentFilter.AddFilterDir(container);
                        var groupContainers = appInfo.TryGetDict("GroupContainers", NSDictionary.Empty);
                        if (groupContainers != null)
                        {
                            foreach (var kv in groupContainers)
                            {
                                // Non-string values in the group container dictionary are ignored
                                // by the as cast.
                                string dir = kv.Value as string;
                                if (!string.IsNullOrEmpty(dir))
                                {
                                    this.contentFilter.AddFilterDir(dir.RemoveStart("/private"));
                                }
                            }
                        }
                        var entitlements = appInfo.TryGetArray("Entitlements/com.apple.security.application-groups", NSArray.Empty);
                        if (entitlements != null)
                        {
                            foreach (string id in entitlements)
                            {
                                contentFilter.AddFilterAppGroupIds(id);
                            }
                        }
                    }
                }

            }
        }
        protected override void OnCheckBackupFile(BackupFileEventArgs e)
		{
            // Only files not yet accepted and not the manifest are examined; the first accepting
            // filter records the FileID so OnAfterBackupFile can notify just that filter.
            if (!e.UseFile && e.FileType != BackupFileType.ManifestFile)
            {
                foreach (var filter in filters)
                {
                    filter.OnCheckBackupFile(e);
                    if (e.UseFile)
                    {
                        filter.LastUseFileID = e.FileID;
                        break;
                    }
                }

                // Fallback when any AllAppFiles bit is set: only paths under the application data
                // container root are judged, by extension.
                if (!e.UseFile && (contentTypes & CustomContentTypes.AllAppFiles) != 0)
                {
                    if (e.FileName.StartsWith("/var/mobile/Containers/Data/Application/"))
                    {
                        e.UseFile = IsNeedAppFile(e.FileName);
                    }
                }
            }
        }
        protected override void OnAfterBackupFile(BackupFileEventArgs e)
        {
            base.OnAfterBackupFile(e);
            // For each non-manifest file, only the filter whose LastUseFileID matches is notified,
            // then every filter's marker is cleared so a stale ID cannot match the next file.
            if (e.FileType != BackupFileType.ManifestFile)
            {
				foreach (var filter in filters)
				{
					if (filter.LastUseFileID == e.FileID)
					{
						filter.OnAfterBackupFile(e);
					}
					filter.LastUseFileID = null;
				}

				// Only files the backup kept are recorded.
				if (e.UseFile)
                {
                    backupedfiles[e.FileID] = e.BackupFileInfo;
                }
            }
        }
        /// <summary>
        /// Decides by extension alone: the lowercased extension is mapped to a media type, which
        /// must overlap filterAppMediaTypes. Images and videos then pass outright, while music,
        /// video-call and document types pass only for extensions in includeExtensionDict; for
        /// example, with AppDocuments selected, report.PDF gives pdf and passes if that maps to
        /// Document, but a file with no extension never passes.
        /// </summary>
        bool IsNeedAppFile(string fileName)
        {
            bool ret = false;
            var extName = fileName.GetExtensionWithoutDot().SafeToLower();
            if (!string.IsNullOrEmpty(extName))
            {
                var type = MediaTypeHelper.MediaTypeByExtension(extName);
                if ((type & filterAppMediaTypes) != MediaType.Unknown)
                {
                    switch (type)
                    {
                        case MediaType.Image:
                        case MediaType.Video:
                            ret = true;
                            break;
                        case MediaType.Music:
                        case MediaType.VideoCall:
                        case MediaType.Document:
                            ret = this.includeExtensionDict.ContainsKey(extName);
                            break;
                        default:
                            break;
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Reads the existing manifest and collects the records needing no new transfer: those no
        /// filter wants, and wanted ones whose backup file already exists in source. These go to
        /// MakeIncManifestFile, whose result is returned. If the manifest is absent or parsing
        /// throws, and the platform is not Android, a fresh manifest is built from the device
        /// instead; outer failures are logged and return false.
        /// </summary>
        bool RebuildMbdbFile()
        {
            bool result = false;
            try
            {
                var path = BackupManifestDB.GetManifestFileInfo(device, source, false);
                if (path.Exists)
				{
					try
					{
						Dictionary<string, MBFileRecord> fileMap = new Dictionary<string, MBFileRecord> { };
						using (var db = BackupManifestDB.Create(path, false))
						{
							
							foreach (var i in db.Files.Values)
							{
								// Example: a wanted record whose data file is already stored flips
								// back to false and goes into the map; a wanted record not yet
								// stored stays true and is left out.
								bool isIncFile = this.OnCheckIncBackupFile(i);
                                if (isIncFile)
                                {
                                    isIncFile = !source.FileExists(GetBackupFilePath(i.Key));
                                }
								// Add throws on a repeated Key, which lands in the catch below and
								// falls through to the full build.
								if (!isIncFile)
									fileMap.Add(i.Key, i);
							}
						}
						return MakeIncManifestFile(fileMap, path);
					}
					catch (Exception ex)
					{
						Loger.WriteLine("Parse mbdb error: ", ex);
					}
                }
				if (!result && !OSUtils.IsAndroid)
				{
					result = this.ExecuteTask(MbdbFileBuildTask.GetBuildTask(device, path, OSUtils.IsAndroid), 0);
				}
            }
            catch (Exception ex)
            {
                Loger.WriteLine("RebuildMbdbFile failed: ", ex);
            }
            return result;
        }
        protected override bool OnCheckIncBackupFile(MBFileRecord item)
        {
            // Mirror of OnCheckBackupFile for manifest records: the first accepting filter wins,
            // then with any AllAppFiles bit set, records in app or app-group domains are judged by
            // IsNeedAppFile on their relative path.
            bool ret = false;
			foreach (var filter in filters)
			{
				ret = filter.OnCheckIncBackupFile(item);
				if (ret)
					break;
			}

			if (!ret && (contentTypes & CustomContentTypes.AllAppFiles) != 0)
            {
                if (item.Domain.StartsWith("AppDomain-") || item.Domain.StartsWith("AppDomainGroup-"))
                {
                    ret = IsNeedAppFile(item.Path);
                }
            }

            return ret;
		}
    }
}
