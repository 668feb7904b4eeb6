/*
 * Runs the host side of a device backup or restore session. MessageLoop reads DL messages from a
 * BackupService and answers each with a status packet. Uploads go through ReceiveFiles and
 * ReceiveFile, and file requests go through ProcessDownloadFiles and SendFile. Files are stored
 * under the source directory, relative to a root folder named after the device UDID, and paths the
 * device names are rejected if they hold a ".." segment. Subclasses choose which files are kept,
 * renamed or served through the virtual hooks and the four file events, and MakeIncManifestFile
 * supplies a rebuilt manifest that OpenBackupFile serves and MessageLoop deletes. OnPreExecute
 * must run before MessageLoop, because it sets the root folder name and the manifest list that the
 * file checks depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml.Serialization;
using ZALRELIN.Common;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Protocols {
	public abstract class BaseBackupTask : AsyncTask {
		/// <summary>
		/// Builds the fixed map from backup domain name to on-device base directory that
		/// GetDomainFullPath and ProcessDownloadFiles use. The keys match with the default ordinal,
		/// case-sensitive comparer, so "homedomain" has no entry.
		/// </summary>
		static BaseBackupTask() {
			Dictionary<string, string> map = new Dictionary<string, string>();
			map.Add("MediaDomain", "/var/mobile");
			map.Add("HomeDomain", "/var/mobile");
			map.Add("KeyboardDomain", "/var/mobile");
			map.Add("KeychainDomain", "/var/Keychains");
			map.Add("CameraRollDomain", "/var/mobile");
			map.Add("MobileDeviceDomain", "/var/MobileDevice");
			map.Add("DatabaseDomain", "/var/db");
			map.Add("SystemPreferencesDomain", "/var/preferences");
			map.Add("WirelessDomain", "/var/wireless");
			map.Add("ManagedPreferencesDomain", "/var/Managed Preferences");
			map.Add("AppDomainGroup-group.com.apple.notes", "/var/mobile/Applications/group.com.apple.notes");

			domainPathMap = map;
		}

		/// <summary>
		/// Stores the target and mode, works out the version flags from the device's major version,
		/// and registers the task with the device under the Backup scheduler key. A 12.x device
		/// sets both isIOS10 and isIOS12.
		/// </summary>
		public BaseBackupTask(AMDevice device, IMutableDirectoryInfo source, BackupRestoreMode mode, 
            SyncCompletedHandler completed, object userState)
			: base("Backup", completed, userState) {
			this.device = device;
			this.source = source;
			this.mode = mode;
			this.isIOS10 = device.Info.ProductVersion.Major >= 10;
			this.isIOS12 = device.Info.ProductVersion.Major >= 12;
			backupedFiles = new Dictionary<string, BackupedFileInfo>();
			device.AddTask(AMDeviceSchedulerKey.Backup, this);
		}

		/// <summary>
		/// Besides the base cancellation, stops the BackupService currently held in backupService,
		/// if there is one. The field is copied to a local first, so a concurrent change to the
		/// field cannot turn the check and the call into a null dereference.
		/// </summary>
		public override void Cancel() {
			base.Cancel();
			BackupService service = backupService;
			if (service != null) {
				service.Stop();
			}
		}
		
		/// <summary>
		/// On iOS 10 and later, a key longer than 20 characters lives in a subfolder named by its
		/// first two characters, so "3fa9…" maps to "3f/3fa9…". Shorter keys, empty keys and keys
		/// from older devices are returned unchanged.
		/// </summary>
		public string GetBackupFilePath(string key) {
			if (isIOS10 && !string.IsNullOrEmpty(key) && key.Length > 20) {
				return source.PathUtils.Combine(key.Substring(0, 2), key);
			}
			return key;
		}

		/// <summary>
		/// Prefixes path with the device directory of a known domain: ("HomeDomain",
		/// "Library/Notes") gives "/var/mobile/Library/Notes". For an empty or unmapped domain,
		/// path is returned as it is.
		/// </summary>
		public static string GetDomainFullPath(string domain, string path) {
			string fullPath = path;
			string devicePath;
			if (!string.IsNullOrEmpty(domain) && domainPathMap.TryGetValue(domain, out devicePath)) {
				fullPath = System.IO.UnixPath.Combine(devicePath, path);
			}
			return fullPath;
		}

		/// <summary>
		/// Called for every array message before the built-in handling. Returning false skips that
		/// handling, so the loop has no status packet and sends no reply for the message.
		/// </summary>
		protected virtual bool OnBeforeDLMessage(string messageName, NSArray array) {
			return true;
		}

		/// <summary>
		/// Called after every array message, whether or not it was handled. Setting hasCompleted to
		/// true ends MessageLoop after the current reply is sent.
		/// </summary>
		protected virtual void OnAfterDLMessage(string messageName, NSArray array, ref bool hasCompleted) {
		}

		/// <summary>
		/// Default policy for files that are not manifest files: keep each one. Overrides can clear
		/// UseFile to drop a file, set Cancel to abort the task, or change OutFileName to redirect
		/// it.
		/// </summary>
		protected virtual void OnCheckBackupFile(BackupFileEventArgs e) {
			e.UseFile = true;
		}

		protected virtual bool OnCheckIncBackupFile(MBFileRecord fileRecord) {
			return true;
		}
		
		/// <summary>
		/// Copies the manifest to a sibling file with "_inc" appended and rebuilds that copy from
		/// the given records, running the rebuild synchronously through ExecuteTask. The records
		/// are kept in mbdbfiles so later uploads and downloads can look up their domains. The copy
		/// stays in incmbdbFileInfo until MessageLoop deletes it.
		/// </summary>
		protected bool MakeIncManifestFile(Dictionary<string, MBFileRecord> mbdfiles, IMutableFileInfo mbdbFileInfo) {
			this.mbdbfiles = mbdfiles;
			IMutableFileInfo dest = incmbdbFileInfo = source.GetFile(source.PathUtils.AppendFileName(mbdbFileInfo.FullName, "_inc"));
			mbdbFileInfo.CopyTo(dest, true);
			return this.ExecuteTask(MbdbFileRebuildTask.GetRebuildTask(dest, mbdfiles.Values, false), 0);
		}

		/// <summary>
		/// During an incremental backup (isFullBackup false), a request for Manifest.db or
		/// Manifest.mbdb is served from the rebuilt "_inc" copy, if that copy exists on disk. All
		/// other files resolve to OutFileName under the source directory.
		/// </summary>
		protected virtual void OpenBackupFile(BackupFileEventArgs e) {
			if (e.FileType == BackupFileType.ManifestFile && !isFullBackup 
				&& incmbdbFileInfo != null 
				&& (e.FileID == ManifestdbFileName || e.FileID == ManifestmbdbFileName)) 
			{
					if (incmbdbFileInfo.Exists) {
						e.FileInfo = incmbdbFileInfo;
						return;
					}	
			}

			e.FileInfo = source.GetFile(e.OutFileName);
		}


		/// <summary>
		/// The event is copied to a local before the null check, so an unsubscribe on another
		/// thread between check and call cannot cause a null invocation. The other three raisers
		/// below follow the same pattern.
		/// </summary>
		protected virtual void OnBeforeBackupFile(BackupFileEventArgs e) {
			BackupFileEventHandler bakevnt = BeforeBackupFile;
			if(bakevnt!=null)
				bakevnt(this, e);
		}

		protected virtual void OnAfterBackupFile(BackupFileEventArgs e) {
			BackupFileEventHandler bakevnt = AfterBackupFile;
			if(bakevnt!=null)
				bakevnt(this, e);
		}
		protected virtual void OnBeforeRestoreFile(BackupFileEventArgs e) {
			BackupFileEventHandler bakevnt = BeforeRestoreFile;
			if(bakevnt!=null)
				bakevnt(this, e);
		}

		protected virtual void OnAfterRestoreFile(BackupFileEventArgs e) {
			BackupFileEventHandler bakevnt = AfterRestoreFile;
			if(bakevnt!=null)
				bakevnt(this, e);
		}

		private bool IsMac1015System() {
			bool bret = false;
			Process pc = new Process() {
				StartInfo = {
					FileName = "sw_vers",
					RedirectStandardOutput = true,
					UseShellExecute = false,
				},
				EnableRaisingEvents = false,
			};

			pc.Start();
			string strReturn = pc.StandardOutput.ReadToEnd();
			pc.WaitForExit();
			pc.Close();

			if (!string.IsNullOrEmpty(strReturn)) {
				string[] lines = strReturn.Split('\n');
				foreach (string line in lines) {
					string[] str = line.Split('\t');
					if (str.Length == 2 && string.Compare("ProductVersion:", str[0])==0) {
						Version ver = new Version(str[1]);

						if (ver.Major < 10 || ver.Minor < 15) {
							break;
						}
						bret = true;
						break;
					}
				}
			}

			return bret;
		}

		/// <summary>
		/// Answers DLMessageGetFreeDiskSpace with a fixed constant and does not measure storage.
		/// Override this to report real free space.
		/// </summary>
		protected virtual long GetFreeDiskSpace(IMutableDirectoryInfo storage) {
			return 549755813888L;
		}

		/// <summary>
		/// Sets up the per-run state MessageLoop needs. The files listed here always count as
		/// manifest files and skip the subclass file checks, and Manifest.db is added only for
		/// major version 10 or later. rootFolderName is the device UDID, which the device puts at
		/// the front of every path it sends.
		/// </summary>
		protected override void OnPreExecute() {
			base.OnPreExecute();
			manifestFiles = new Dictionary<string, string>();
			manifestFiles.Add("Info.plist", "Info.plist");
			manifestFiles.Add("Status.plist", "Status.plist");
			manifestFiles.Add("Manifest.plist", "Manifest.plist");
			manifestFiles.Add(ManifestmbdbFileName, ManifestmbdbFileName);
			if (device.Info.ProductVersion.Major >= 10) {
				manifestFiles.Add(ManifestdbFileName, ManifestdbFileName);
			}
			rootFolderName = device.UDID;
		}

		/// <summary>
		/// Maps a message's progress value (at index 2 for uploads, index 3 for the directory,
		/// download, move and remove messages) onto the task's overall percentage. Non-double or
		/// non-positive values are ignored. If the mapped value would drop more than 2 points below
		/// LastPercent, the mapping is rebased so the current value maps to LastPercent and 100
		/// maps to LastPercent plus RemainingProgressPercentage. For example, with LastPercent 50,
		/// start 30, weight 0.5 and val 10, the mapped value is 35. If RemainingProgressPercentage
		/// is 50, the new weight is 50/90≈0.556 and the new start is ≈44.4, so val 10 gives 50 and
		/// val 100 gives 100.
		/// </summary>
		private void UpdateProgress(NSArray array) {
			string messageName = array[0].ToString();
			object param = null;
			switch (messageName) {
				case "DLMessageUploadFiles":
					if (array.Count > 2) {
						param = array[2];
					}
					break;
				case "DLMessageCreateDirectory":
				case "DLMessageDownloadFiles":
				case "DLContentsOfDirectory":
				case "DLMessageMoveFiles":
				case "DLMessageMoveItems":
				case "DLMessageRemoveFiles":
				case "DLMessageRemoveItems":
					if(array.Count>3) {
						param = array[3];
					}
					break;
			}

			if(param is double) {
				double val = (double)param;
				if(val>0) {
					double msgpercent = startBackupPercent + val * backupWeight;
					if (msgpercent + 2 < LastPercent) {
						Loger.Trace(string.Format("Backup progress from {0} back to {1}, with time:{2}", LastPercent, val, WorkingTime));
						backupWeight = RemainingProgressPercentage / (100 - val);
						startBackupPercent = LastPercent - val * backupWeight;
						msgpercent = LastPercent;
					}
					OnProgress(msgpercent);
				}
			}
		}
		
		

		/// <summary>
		/// Runs one DL message exchange until the device disconnects, sends a non-array packet, a
		/// receive or send fails, or the task stops. Each handled message gets one status reply,
		/// except DLMessageProcessMessage and DLMessageDisconnect. The result is true only when a
		/// DLMessageProcessMessage reported success.
		/// </summary>
		protected bool MessageLoop(BackupService service) {
			enterRestoring = false;
			// Progress starts from the current percentage, and the scale is the remaining weight
			// less 0.1 when more than 0.1 is left. For example, a weight of 0.6 becomes 0.5, so
			// the last part is left for work after the loop.
			startBackupPercent = LastPercent;
			backupWeight = RemainWeight;
			if (backupWeight > 0.1) {
				backupWeight -= 0.1;
			}
			
			bool success = false;
			bool hasCompleted = false;
			while (CanContinue && !hasCompleted && service.ReceiveBinaryPacket(out NSPropertyList response)) {
				NSPropertyList statusPacket = null;
				// Any packet that is not an array ends the loop without a reply.
				if (response.ContectType == NSDataType.Array) {
					NSArray array = response.ContentArray;
					UpdateProgress(array);
					string messageName = array[0].ToString();
					
					Loger.WriteFormat(LogLevel.Debug, "Backup Response {0}", messageName);
					if (OnBeforeDLMessage(messageName, array)) {
						switch (messageName) {
							case "DLMessageUploadFiles":
								ReceiveFiles(service);
								statusPacket = service.GetStatusResponse();
								break;
							case "DLMessageDownloadFiles":
								ProcessDownloadFiles(service, response, out statusPacket);
								break;
							case "DLContentsOfDirectory":
								string relativeName = Convert.ToString(array[1]);
								// The device sends paths that start with the UDID root folder.
								// GetSubDirectoryName turns them into paths relative to the source
								// directory, and an empty result means the backup root itself.
								relativeName = source.PathUtils.GetSubDirectoryName(rootFolderName, relativeName);
								// A null listing, from a path with ".." or from a failed listing,
								// is answered with a plain status and no contents.
								NSDictionary dict = IsWithinBackupFolder(relativeName) ? GetContentsOfDirectory(relativeName) : null;
								if (dict != null) {
									statusPacket = service.GetStatusResponse(dict);
								} else {
									statusPacket = service.GetStatusResponse();
								}
								break;
							case "DLMessageGetFreeDiskSpace":
								long freeSpace = GetFreeDiskSpace(source);
								statusPacket = service.GetStatusResponse(freeSpace);
								break;
							case "DLMessageCreateDirectory":
								relativeName = Convert.ToString(array[1]);
								relativeName = source.PathUtils.GetSubDirectoryName(rootFolderName, relativeName);
								// An empty relative name means the backup root, which is created
								// on demand and refreshed so that later Exists checks see it.
								if (String.IsNullOrEmpty(relativeName)) {
									if (!source.Exists) {
										source.Create();
										source.Refresh();
									}
								} else if (!string.IsNullOrEmpty(relativeName) && IsWithinBackupFolder(relativeName)) {
									source.CreateDirectory(relativeName);
								}
								// This reply carries the EmptyParamStr placeholder as its
								// parameter, unlike the parameterless status used for the other
								// messages.
								statusPacket = service.GetStatusResponse(EmptyParamStr);
								break;
							case "DLMessageProcessMessage":
								NSDictionary messageInfo = null;
								// A ProcessMessage without a dictionary gets no reply and does not
								// end the loop.
								if (array.Count > 1)
									messageInfo = array[1] as NSDictionary;
								if (messageInfo == null)
									break;
								service.SendDisconnect();
								hasCompleted = true;
								ErrorCode = messageInfo.TryGetValue("ErrorCode", -1);
								ErrorText = messageInfo.TryGetValue("ErrorDescription", string.Empty);
								string content = messageInfo.TryGetValue("Content", string.Empty);
								// Success starts as "device error code 0 and not cancelled". The
								// checks below can override it from the error text or code.
								success = ErrorCode == 0 && !IsCancelled;
								if (ErrorText.Contains("No backup password set when required by device management")) {
									Loger.WriteLine(ErrorText, LogLevel.Always);
									success = false;
									ErrorCode = (int)AppleBackupErrorCode.NoBackupPassword;
								}
								
								if (ErrorText.Contains("Invalid password when restoring encrypted backup")) {
									Loger.WriteLine(ErrorText, LogLevel.Always);
									success = false;
								}
								
								if (ErrorCode == (int)AppleBackupErrorCode.ManifestReferencesFileNotInBackup) {
									// This error still counts as success when more than 3 files
									// were restored, a manifest was received, and Manifest.db or
									// Manifest.mbdb exists in the backup folder.
									success = totalRestoreFileCount > 3 && receivedManifestmbdb && (source.FileExists(ManifestdbFileName) || source.FileExists(ManifestmbdbFileName));
								}

								if (ErrorCode == 11 && ErrorText.ToLower().Contains("status.plist")) {
									Loger.WriteLine("Backup up to mobile hard disk, set it successfully, and then repair ", LogLevel.Always);
									success = true;
								}

								if (ErrorCode != 0) {
									Loger.Trace("Backup error code: ", ErrorCode.ToString());
								}

								if (!string.IsNullOrEmpty(ErrorText)) {
									Loger.Trace("Error description: ", ErrorText);
								}

								if (!string.IsNullOrEmpty(content)) {
									Loger.Trace("Error content: ", content);
								}

								if (ErrorCode == 22 || ErrorText.ToLower().Contains("encrypted backup mdm setting")) {
									ErrorCode = 22;
									break;
								}

								//Backup iPhone error      disk insufficient space
								if (ErrorCode == 105 && ErrorText.ToLower().Contains("insufficient")) {
									ErrorCode = 105;
									break;
								}

								//watch insufficient free disk space ErrorCode==106
								if (ErrorCode == 106 && ErrorText.ToLower().Contains("insufficient")) {
									ErrorCode = 106;
									break;
								}

								// A failure that still has ErrorCode 0, such as a cancelled run or
								// an invalid password reported with code 0, is given -1 so callers
								// always see a nonzero code on failure.
								if (success || ErrorCode != 0)
									break;
								ErrorCode = -1;
								break;
							case "DLMessageRemoveFiles":
							case "DLMessageRemoveItems":
								// Entries that are not an array of names get no removal, but the
								// device still receives a status reply.
								NSArray fnameArray = array[1] as NSArray;
								if (fnameArray != null) {
									RemoveItems(fnameArray);
								}
								statusPacket = service.GetStatusResponse();
								break;
							case "DLMessageMoveFiles":
							case "DLMessageMoveItems":
								NSDictionary paramDict = array[1] as NSDictionary;
								MoveItems(paramDict);
								statusPacket = service.GetStatusResponse();
								break;
							case "DLMessageCopyItem":
								string sourcePath = source.PathUtils.GetSubDirectoryName(rootFolderName, Convert.ToString(array[1]));
								string destPath = source.PathUtils.GetSubDirectoryName(rootFolderName, Convert.ToString(array[2]));
								CopyItems(sourcePath, destPath);
								statusPacket = service.GetStatusResponse();
								break;
							case "DLMessageDisconnect":
								hasCompleted = true;
								break;
							default:
								statusPacket = service.GetStatusResponse();
								break;
						}
					}
					OnAfterDLMessage(messageName, array, ref hasCompleted);
				} else {
					hasCompleted = true;
				}

				// Replies go out only while the task can continue. A failed send ends the loop at
				// once.
				if (CanContinue && statusPacket != null) {
					if (!service.SendBinaryPacket(statusPacket))
						break;
				}
			}

			// The rebuilt "_inc" manifest from MakeIncManifestFile is used only for this exchange
			// and is deleted however the loop ended.
			if(incmbdbFileInfo!=null) {
				incmbdbFileInfo.SafeDelete();
				incmbdbFileInfo = null;
			}

			return success;
		}

		/// <summary>
		/// Each key is a source path and its value the destination path, both relative to the UDID
		/// root. Pairs where either side is empty or holds ".." are skipped.
		/// </summary>
		private void MoveItems(NSDictionary items) {
			foreach (KeyValuePair<string, object> item in items) {
				string path = source.PathUtils.GetSubDirectoryName(rootFolderName, item.Key);
				string toPath = source.PathUtils.GetSubDirectoryName(rootFolderName, Convert.ToString(item.Value));
				if (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(toPath)
					&& IsWithinBackupFolder(path) && IsWithinBackupFolder(toPath)) {
					bool moved = false;
					IMutableFileInfo fileInfo = source.GetFile(path);
					if (fileInfo != null) {
						BackupedFileInfo backupedFileInfo;
						string fid = System.IO.UnixPath.GetFileName(path);
						// A file already recorded in backupedFiles, keyed by file name, only has
						// its recorded name changed. Redirected files stay where they are on disk.
						if (backupedFiles.TryGetValue(fid, out backupedFileInfo)) {
							backupedFileInfo.BackupFileName = toPath;
							moved = true;
						}

						if (fileInfo.Exists) {
							// A file on disk that is not redirected replaces any file at the
							// destination, and the destination's parent is created first. A failed
							// move is logged but still counts as moved, so the directory branch
							// below is not tried for it.
							if (backupedFileInfo == null || !backupedFileInfo.Redirected) {
								try {
									IMutableFileInfo destFile = source.GetFile(toPath);
									if(destFile.Exists) {
										destFile.Delete();
									}
									if(!destFile.Parent.Exists) {
										destFile.Parent.Create();
									}
									fileInfo.MoveTo(destFile);
								} catch (Exception e) {
									Loger.WriteLine("Move file failed: " + toPath, e);
								}
								moved = true;
							}
						}
					}

					// If no file record or file matched, the path is treated as a directory: the
					// destination tree is deleted recursively and the source directory is moved
					// into its place.
					if (!moved) {
						IMutableDirectoryInfo dirInfo = source.GetDirectory(path);
						if (dirInfo != null && dirInfo.Exists) {
							IMutableDirectoryInfo destDir = source.GetDirectory(toPath);
							destDir.Delete(true);
							dirInfo.MoveTo(destDir);
						}
					}
				}
			}
		}

		/// <summary>
		/// Copies a single file, overwriting the destination. Directories, missing sources and
		/// paths with ".." are ignored without an error.
		/// </summary>
		private void CopyItems(string sourcePath, string destPath) {
			if(!string.IsNullOrEmpty(sourcePath) && !string.IsNullOrEmpty(destPath)
				&& IsWithinBackupFolder(sourcePath) && IsWithinBackupFolder(destPath)) {
				var src = source.GetFile(sourcePath);
				if(src!=null && src.Exists) {
					var dest = source.GetFile(destPath);
					src.CopyTo(dest, true);
				}
			}
		}

		/// <summary>
		/// Deletes each named file or directory tree, with directories removed recursively. Entries
		/// that are not strings, are empty or contain ".." are skipped, and missing items are left
		/// alone.
		/// </summary>
		private void RemoveItems(NSArray items) {
			foreach (object obj in items) {
				string fileName = obj as string;
				if (!string.IsNullOrEmpty(fileName)) {
					string remName = source.PathUtils.GetSubDirectoryName(rootFolderName, fileName);
					if (!IsWithinBackupFolder(remName)) {
						continue;
					}
					IFileSystemInfo info = source.GetItem(remName);
					switch (info.FileType) {
						case FileSystemType.Directory:
							IMutableDirectoryInfo dirInfo = info as IMutableDirectoryInfo;
							if (dirInfo != null && dirInfo.Exists) {
								dirInfo.Delete(true);
							}
							break;
						case FileSystemType.File:
							IMutableFileInfo fileInfo = info as IMutableFileInfo;
							if (fileInfo != null && fileInfo.Exists) {
								fileInfo.Delete();
							}
							break;
					}
				}

			}

		}

		/// <summary>
		/// Rejects any path with a ".." segment, splitting on both slash kinds: "a/../b" and
		/// "a\..\b" are rejected, while "a/..b" is allowed. An empty path is the backup root and
		/// passes.
		/// </summary>
		private static bool IsWithinBackupFolder(string relativeName) {
			if (string.IsNullOrEmpty(relativeName)) {
				return true;
			}
			foreach (string part in relativeName.Split('/', '\\')) {
				if (part == "..") {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Restore-side check. Manifest files are always sent. Other files go through
		/// OnCheckBackupFile, and a Cancel there completes the task as failed. A changed
		/// OutFileName marks the file as redirected.
		/// </summary>
		private bool CheckRestoreFile(BackupFileEventArgs e) {
			CheckIsManifestFile(e);
			if (!e.UseFile) {
				OnCheckBackupFile(e);
				if (e.Cancel) {
					FireCompleted(false);
					return false;
				}
				if (e.OutFileName != e.BackupFileName) {
					e.FileType = BackupFileType.RedirectedFile;
				}
			}
			return e.UseFile;
		}

		/// <summary>
		/// For each requested file, the name is echoed as one packet, followed either by the file's
		/// data packets and an end code or by a LocalError packet. A final 0 ends the batch. When
		/// manifest records are loaded, the record's domain and its device path (domain base
		/// directory plus record path) are attached to the event.
		/// </summary>
		private bool ProcessDownloadFiles(BackupService service, NSPropertyList response,
			out NSPropertyList statusPacket) {
			List<string> errors = new List<string>();


			ICollection<string> list = ParseDownloadFiles(response);
			foreach (string fileName in list) {
				if (!CanContinue)
					break;
				if (Loger.Contain(LogLevel.Info)) {
					Loger.Info(string.Format("ProcessDownloadFile({0})", fileName));
				}
				string localName = source.PathUtils.GetSubDirectoryName(rootFolderName, fileName);
				string fileId = string.Empty;
				string domain = string.Empty;
				if (mbdbfiles != null) {
					MBFileRecord fileRecord;
					string key = source.PathUtils.GetFileName(localName);
					if (mbdbfiles.TryGetValue(key, out fileRecord)) {
						domain = fileRecord.Domain;
						string domainPath;
						domainPathMap.TryGetValue(fileRecord.Domain, out domainPath);
						fileId = System.IO.UnixPath.Combine(domainPath, fileRecord.Path);
					} else {
						Loger.WriteLine(key + " is not in mbdb!", LogLevel.Always);
					}
				}

				if (service.SendPacket(Encoding.UTF8.GetBytes(fileName))) {
					BackupFileEventArgs e = new BackupFileEventArgs(System.IO.UnixPath.GetFileName(localName), domain, fileId, localName, localName, BackupFileType.Unknown, null);
					if (IsWithinBackupFolder(localName) && CheckRestoreFile(e)) {
						// An output name of 40 or more characters, such as a 40-character file ID,
						// sets enterRestoring, so shorter manifest names like "Info.plist" do not
						// set it.
						if (e.OutFileName.Length >= 40) {
							enterRestoring = true;
						}
						OpenBackupFile(e);
						OnBeforeRestoreFile(e);
						bool uploaded = SendFile(service, e.FileInfo);
						OnAfterRestoreFile(e);
						if (uploaded) {
							// Restored totals count only files whose whole content was sent and
							// acknowledged by SendFile.
							totalRestoreFileLength += e.FileInfo.Length;
							totalRestoreFileCount++;
						} else {
							if (mode == BackupRestoreMode.Restore) // skip more tips for backup error
							  Loger.Error(string.Format("domain:{0}, device path:{1}", e.BackupFileInfo.Domain, e.FileName));
						}
					} else {
						// Files that are refused, or whose path holds "..", still get a reply, so
						// the device's request and answer stay paired.
						SendFileError(service, string.Empty, e.OutFileName);
					}
				}
			}

			service.Send(0);

			// The errors list is only read here, so this result depends on its contents alone.
			bool success = errors.Count == 0;
			if (success) {
				statusPacket = service.GetStatusResponse();
			} else {
				statusPacket = service.GetErrorPacket(errors, -6, string.Empty);
			}
			return success;
		}

		private ICollection<string> ParseDownloadFiles(NSPropertyList response) {
			List<string> list = new List<string>();
			// Index 1 of the message array holds the names. Any other type there yields an empty
			// list, and each item is converted to its string form.
			NSArray items = response.ContentArray[1] as NSArray;
			if (items != null) {
				foreach (object item in items) {
					list.Add(Convert.ToString(item));
				}
			}
			return list;
		}

		/// <summary>
		/// Streams a file as raw packets: a 4-byte big-endian length, a code byte, then data. The
		/// length counts the code byte plus the data. Each chunk carries at most min(32768, buffer
		/// size) − 5 = 32763 data bytes, so a full chunk has length 32764 and is 32768 bytes on the
		/// wire. After the data, a 5-byte packet of length 1 carries Succes if every byte was sent,
		/// otherwise LocalError. A missing file or an exception sends an error packet instead.
		/// </summary>
		protected bool SendFile(BackupService service, IFileProvider fileSource) {
			bool success = false;
			if (fileSource.Exists) {
				try {
					using (Stream fileStream = fileSource.OpenRead(FileOptions.SequentialScan)) {
						long bytesSent = 0;
						// The code byte is set once before the loop, because Read fills only from
						// offset 5 and leaves bytes 0–4 for each packet's header.
						buffer[4] = (byte) DataCode.Data;
						int len;
						while (!IsCancelled && (len = fileStream.Read(buffer, 5, Math.Min(0x1000 * 8, buffer.Length) - 5)) > 0) {
							BEBitConverter.GetBytes(len + 1, buffer, 0, 4);
							if (!service.SendRawPacket(buffer, 0, len + 5, 60000)) {
								break;
							}
							bytesSent += len;
						}
						success = bytesSent == fileStream.Length;
					}

					// After cancellation no end code is sent, and the result is whatever the data
					// loop produced.
					if (!IsCancelled) {
						DataCode dc = success ? DataCode.Succes : DataCode.LocalError;
						success &= service.SendRawPacket(new byte[] { 0, 0, 0, 1, (byte)dc }, 0);
					}
				} catch (Exception e) {
					Loger.WriteLine("Send File Error: ", e);
					SendFileError(service, string.Empty, fileSource.GetFileName());
					success = false;
				}
			} else {
				SendFileError(service, string.Empty, fileSource.GetFileName());
				success = false;
			}

			return success;
		}

		/// <summary>
		/// Sends a LocalError code byte followed by the UTF-8 message. An empty errorText becomes
		/// "No such file or directory, &lt;fileName&gt;". This overwrites the start of the shared
		/// buffer.
		/// </summary>
		private bool SendFileError(BackupService service, string errorText, string fileName) {

			if (string.IsNullOrEmpty(errorText)) {
				errorText = "No such file or directory, " + fileName;
			}
			Loger.WriteError(errorText);

			buffer[0] = (byte) DataCode.LocalError;
			int encodedByteCount = Encoding.UTF8.GetBytes(errorText, 0, errorText.Length, buffer, 1);

			return service.SendPacket(buffer, 0, encodedByteCount + 1);
		}

		/// <summary>
		/// Reads upload entries until a read returns nothing or the task stops. Each entry is a
		/// device path packet, then a backup file name packet, then the file's data packets. A name
		/// packet over 4096 bytes is taken as a broken stream: part of it is logged, the task
		/// completes as failed and reading stops. The result is false if any file failed.
		/// </summary>
		protected bool ReceiveFiles(BackupService service) {
			bool success = true;
			int remainingBytes;
			int bytesRead;
			while (CanContinue && (bytesRead = service.ReceivePacket(buffer, 0, buffer.Length, out remainingBytes)) > 0) {
				string pathName;
				// receive device file name
				if (bytesRead > 4096) {
					Loger.WriteLine("This Receive:", LogLevel.Debug);
					Loger.Write(ByteArrayHelper.ToHexString(BEBitConverter.GetBytes(bytesRead + remainingBytes)), LogLevel.Debug);
					Loger.WriteLine(ByteArrayHelper.ToHexString(buffer, 0, Math.Min(bytesRead, 108), true), LogLevel.Debug);

					pathName = Encoding.UTF8.GetString(buffer, 0, Math.Min(256, bytesRead));

					Loger.WriteLine(string.Format("Receive Device FileName error, too long {0}.", bytesRead), LogLevel.Debug);
					if (!string.IsNullOrEmpty(pathName)) {
						Loger.WriteLine(pathName, LogLevel.Debug);
					}
					success = false;
					FireCompleted(false);
					break;
				}

				// receive backup file name
				pathName = Encoding.UTF8.GetString(buffer, 0, bytesRead);

				bytesRead = service.ReceivePacket(buffer, 0, buffer.Length, out remainingBytes);
				if (bytesRead > 4096) {
					string backupFileName = Encoding.UTF8.GetString(buffer, 0, Math.Min(256, bytesRead));
					Loger.WriteLine(string.Format("Receive Backup FileName error, too long {0}.", bytesRead), LogLevel.Debug);
					if (!string.IsNullOrEmpty(backupFileName)) {
						Loger.WriteLine(backupFileName, LogLevel.Debug);
					}
					success = false;
					FireCompleted(false);
					break;
				}
				if (bytesRead <= 0) {
					break;
				}

				string fileName = Encoding.UTF8.GetString(buffer, 0, bytesRead);

				success &= ReceiveFile(service, pathName, fileName);
			}

			return success;
		}

		/// <summary>
		/// Stores one uploaded file. The local name is the backup name with the UDID root removed,
		/// and the device path has the "/.ba/" prefix rewritten to "/var/" when isIOS12 or
		/// MacOSBigSurMode is set, so "/.ba/mobile/x" becomes "/var/mobile/x". Refused files, and
		/// files that cannot be created, are still read with a null stream so the data is consumed
		/// and the next entry lines up. Every file, kept or not, ends up in backupedFiles with its
		/// received length.
		/// </summary>
		private bool ReceiveFile(BackupService service, string fileName, string backupFileName) {
			string localName = backupFileName;
			long receivedLength = 0;
			if (Loger.Contain(LogLevel.Debug)) {
				Loger.WriteFormat(LogLevel.Debug, "Receive File({0}, {1})", backupFileName, fileName);
			}

			// A backup name that does not start with the root folder, compared case-insensitively,
			// is used as the local name unchanged.
			if (!string.IsNullOrEmpty(backupFileName) && backupFileName.StartsWith(rootFolderName, StringComparison.OrdinalIgnoreCase)) {
				localName = source.PathUtils.GetSubDirectoryName(rootFolderName, backupFileName);
			}
			bool success = true;
			if ((this.isIOS12 || Network.Instance.MacOSBigSurMode) && !string.IsNullOrEmpty(fileName) && fileName.StartsWith(iOS12PathPrefix)) {
				fileName = new StringBuilder(fileName).Replace(iOS12PathPrefix, OldPathPrefix, 0, iOS12PathPrefix.Length).ToString();
			}
			string key = System.IO.UnixPath.GetFileName(localName);
			string domain = string.Empty;
			MBFileRecord fileRecord;
			if (mbdbfiles != null) {
				if (mbdbfiles.TryGetValue(key, out fileRecord)) {
					domain = fileRecord.Domain;
				}
			}
            // On FTP-hosted targets, the "Snapshot" folder level is removed from the local path in
            // both slash styles.
            if(source.FileSystemType == FileSystemType.FtpHostedDirectory)
            {
                localName = localName.Replace("Snapshot\\", "").Replace("Snapshot/", "");
            }
			BackupFileEventArgs e = new BackupFileEventArgs(key, domain, fileName, localName, localName, BackupFileType.Unknown, null);
			if (IsWithinBackupFolder(localName) && CheckBackupFile(e) && !string.IsNullOrEmpty(e.OutFileName)) {
				// On hosted storage, an output path longer than the target's maximum falls back to
				// the unredirected local name.
				if (source.IsHosted && source.PathUtils.Combine(source.FullName, e.OutFileName).Length > source.PathUtils.MaxPathLength) {
					e.OutFileName = localName;
				}
				bool created = false;
				try {
					OpenBackupFile(e);
					// created is set only after Create returns. The catch below then knows whether
					// this file's data still has to be consumed, because a stream that was opened
					// has already read it.
					using (Stream fs = e.FileInfo.Create()) {
						created = true;
						success = ReceiveFile(service, fs, fileName, out receivedLength);
						totalBackupFileLength += receivedLength;
					}
					OnAfterBackupFile(e);

					if (success) {
						// Once a manifest file has been fully received, the loaded records are
						// dropped. Later uploads no longer get a domain, and GetManifestContents
						// reloads the records from the database on its next use.
						if (e.FileType == BackupFileType.ManifestFile) {
							if (string.Equals(e.FileInfo.Name, ManifestmbdbFileName) || string.Equals(e.FileInfo.Name, ManifestdbFileName)) {
								receivedManifestmbdb = true;
								mbdbfiles = null;
							}
						}

						if (e.FileInfo.Exists && e.BackupFileInfo.Redirected) {
							if (redirectedFiles == null) {
								redirectedFiles = new Dictionary<string, BackupedFileInfo>();
							}
							redirectedFiles[e.FileID] = e.BackupFileInfo;
						}
					} else {
						// A failed receive removes the partial file, and the failure is recorded
						// in backupedFiles.
						Loger.WriteFormat(LogLevel.Error, "Receive {0} File Error, try to delete temp file", fileName);
						try {
							e.FileInfo.Delete();
						} catch (Exception ex) {
							Loger.WriteLine("Delete File Error: ", ex);
						}
						backupedFiles[e.FileID] = e.BackupFileInfo;
					}
				} catch (Exception ex) {
					Loger.WriteLine("Receive Create File Error: ", ex);
					if (!created) {
						success = ReceiveFile(service, null, fileName, out receivedLength);
					}
				}
			} else {
				success = ReceiveFile(service, null, fileName, out receivedLength);
			}
			e.BackupFileInfo.Length = receivedLength;
			backupedFiles[e.FileID] = e.BackupFileInfo;
			totalReceiveFileCount++;
			totalReceiveFileLength += receivedLength;
			return success;
		}

		private bool ReceiveFile(BackupService service, Stream stream, out long length) {
			return ReceiveFile(service, stream, string.Empty, out length);
		}
		
		/// <summary>
		/// Reads one file's data packets into stream until Succes or RemoteError ends it. Both of
		/// these return true unless an earlier write failed. Byte 0 of each packet is the code.
		/// Data bytes after it are written, and any part of the packet that did not fit the buffer
		/// (remainingBytes) is read with FixSizeReceive and written too. A null stream, or one that
		/// failed a write, still has all data read and counted, so the connection stays in step.
		/// </summary>
		private bool ReceiveFile(BackupService service, Stream stream, string fileName, out long length) {
			length = 0;
			int remainingBytes;
			int bytesRead;
			bool success = true;
			bool done = false;
			DataCode lastCode = DataCode.Succes;
			while (CanContinue && !done && (bytesRead = service.ReceivePacket(buffer, 0, buffer.Length, out remainingBytes)) > 0) {
				DataCode code = (DataCode) buffer[0];
				switch (code) {
					case DataCode.RemoteError:
						success = true;
						// Error text is logged only when the error does not follow data.
						if (lastCode != DataCode.Data) {
							Loger.WriteLine(string.Format("Encountered {0}, when read the file {1}", Encoding.UTF8.GetString(buffer, 1, bytesRead - 1), fileName),
								LogLevel.Error);
						}
						// read rest of data
						while (CanContinue && remainingBytes > 0 && (bytesRead = service.Socket.FixSizeReceive(buffer, 0, Math.Min(remainingBytes, buffer.Length))) > 0) {
							remainingBytes -= bytesRead;
						}
						if (lastCode != DataCode.Data) {
							Loger.WriteLine(Encoding.UTF8.GetString(buffer, 1, remainingBytes), LogLevel.Error);
						}
						done = true;
						break;
					case DataCode.Succes:
						success = true;
						done = true;
						break;
					case DataCode.Data:
						length += bytesRead - 1; // minus header
						if (stream != null) {
							try {
								stream.Write(buffer, 1, bytesRead - 1); // minus header
							} catch (Exception e) {
								success = false;
								Loger.Write("Write backup file Error: ", e);
								stream = null;
								// For this one HResult, ErrorCode 105 and the message are stored,
								// and the method returns false at once.
								if (-2147024784 == (int)e.GetType().GetProperty("HResult").GetValue(e, null)) {
									Loger.WriteError(e.Message);
									ErrorCode = 105;
									ErrorText = e.Message;
									return success;
								}
							}
						}
						while (CanContinue && remainingBytes > 0 && (bytesRead = service.Socket.FixSizeReceive(buffer, 0, Math.Min(remainingBytes, buffer.Length))) > 0) {
							if (stream != null) {
								try {
									stream.Write(buffer, 0, bytesRead);
								} catch (Exception e) {
									success = false;
									Loger.Write("Write backup file Error: ", e);
									stream = null;
								}
							}
							length += bytesRead;
							remainingBytes -= bytesRead;
						}
						break;
					// An unknown code fails the file, logs the packet header in hex at Debug
					// level, and completes the task as failed.
					default:
						success = false;
						Loger.WriteLine(string.Format("Encountered unknown data packet {0:x}, length = {1}, when read the file {2}", (int)code, bytesRead, Encoding.UTF8.GetString(buffer, 1, bytesRead - 1), fileName),
							LogLevel.Error);
						Loger.WriteLine("This Receive:", LogLevel.Debug);
						Loger.Write(ByteArrayHelper.ToHexString(BEBitConverter.GetBytes(bytesRead + remainingBytes)), LogLevel.Debug);
						Loger.WriteLine(ByteArrayHelper.ToHexString(buffer, 0, Math.Min(bytesRead, 108), true), LogLevel.Debug);
						success = false;
						FireCompleted(false);
						break;
				}
				lastCode = code;
			}

			return success;
		}

		/// <summary>
		/// Runs the backup-side file check for one entry. A name longer than 40 characters is cut
		/// to its last 40 characters, so "ab/" plus a 40-character ID becomes that ID. The result
		/// is true when the file should be kept.
		/// </summary>
		protected bool BackupFilesFilter(string backuphashname, string devpath) {
			Loger.WriteLine(string.Format("{0} === {1}", devpath, backuphashname), LogLevel.Debug);
			if (!string.IsNullOrEmpty(backuphashname) && backuphashname.Length > 40) {
				backuphashname = backuphashname.Substring(backuphashname.Length - 40);
			}
			BackupFileEventArgs e = new BackupFileEventArgs(backuphashname, string.Empty, devpath, backuphashname, backuphashname, BackupFileType.Unknown, null);
			return CheckBackupFile(e);
		}

		/// <summary>
		/// A file is a manifest file when its FileID is one of the names set up in OnPreExecute.
		/// Such files are always kept, marked as ManifestFile, and skip the subclass checks and
		/// events.
		/// </summary>
		private void CheckIsManifestFile(BackupFileEventArgs e) {
			string description;
			e.UseFile = manifestFiles.TryGetValue(e.FileID, out description);
			if (e.UseFile) {
				e.FileType = BackupFileType.ManifestFile;
			}
		}

		/// <summary>
		/// Backup-side counterpart of CheckRestoreFile. It also raises BeforeBackupFile after
		/// OnCheckBackupFile, so handlers see the policy's decision and can still change UseFile,
		/// OutFileName or Cancel.
		/// </summary>
		private bool CheckBackupFile(BackupFileEventArgs e) {
			CheckIsManifestFile(e);
			if (!e.UseFile) {
				OnCheckBackupFile(e);
				OnBeforeBackupFile(e);
				if (e.Cancel) {
					FireCompleted(false);
					return false;
				}
				if (e.OutFileName != e.BackupFileName) {
					e.FileType = BackupFileType.RedirectedFile;
				}
			}

			return e.UseFile;
		}

		/// <summary>
		/// Adds entries from the manifest records to a directory listing. Records are loaded from
		/// the manifest database and cached in mbdbfiles if none are loaded. The XOR is true for a
		/// non-empty directory on iOS 10 and later, or for the root on older devices. In that case,
		/// if the directory is a single level, each file record whose key starts with that
		/// directory is listed (every record on older devices). At the root on iOS 10 and later,
		/// each distinct two-character subfolder, such as "3f", is listed once as a directory.
		/// Directories under "Snapshot" get no manifest entries.
		/// </summary>
		protected virtual void GetManifestContents(string dirName, NSDictionary dict) {
			IDictionary<string, MBFileRecord> files = this.mbdbfiles;

			if (files == null) {
				using (IBackupManifestDB manifestDB = BackupManifestDB.GetManifestDB(device, source, false)) {
					if (manifestDB.Exists) {
						this.mbdbfiles = files = manifestDB.Files;

					}
				}
			}

			if (files != null && files.Count > 0 && !dirName.StartsWith("Snapshot") ) {
				if (isIOS10 ^ string.IsNullOrEmpty(dirName)) {
					if (string.IsNullOrEmpty(System.IO.UnixPath.GetDirectoryName(dirName))) {
						foreach (var item in files.Values) {
							if (IsCancelled) {
								return;
							}
							if (item.FileType == MbdbFileType.File && IsMatchManifestItem(dirName, item)) {
								dict[item.Key] = GetContentInfo(item);
							}
						}
					}
				} else if (isIOS10) {
					var addedSubDirs = new Dictionary<string, int>();
					foreach (var item in files.Values) {
						if (IsCancelled) {
							return;
						}
						if (item.FileType == MbdbFileType.File) {
							string subDirName = source.PathUtils.Combine(dirName, item.Key.Substring(0, 2));
							if (!addedSubDirs.ContainsKey(subDirName)) {
								dict[subDirName] = GetContentDirInfo(subDirName);
								addedSubDirs[subDirName] = 1;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// On iOS 10 and later, a record matches the folder named by the first two characters of
		/// its key, case-insensitively, so key "3F9a…" matches "3f". Keys of 2 characters or fewer,
		/// and all keys on older devices, match any folder.
		/// </summary>
		private bool IsMatchManifestItem(string dirName, MBFileRecord item) {
			bool ret;
			if (isIOS10 && !string.IsNullOrEmpty(item.Key) && item.Key.Length > 2) {
				ret = string.Equals(dirName, item.Key.Substring(0, 2), StringComparison.OrdinalIgnoreCase);
			} else {
				ret = true;
			}
			return ret;
		}

		/// <summary>
		/// Builds the DLContentsOfDirectory answer from three sources in order: manifest records
		/// (incremental backups only), files recorded this session whose backup name sits in
		/// dirName, and the actual contents on disk. A later source overwrites an earlier entry
		/// with the same name, so disk state wins. Any exception yields null, and the caller then
		/// sends a status with no contents.
		/// </summary>
		private NSDictionary GetContentsOfDirectory(string dirName) {
			try {
				NSDictionary ret = new NSDictionary();
				if(!isFullBackup) {
					GetManifestContents(dirName, ret);
				}
				foreach (var item in backupedFiles) {
					if (source.PathUtils.GetDirectoryName(item.Value.BackupFileName) == dirName) {
						ret[item.Value.FileId] = GetContentInfo(item.Value);
					}
				}

				{
					IDirectoryInfo subDirectory = source;
					if (!string.IsNullOrEmpty(dirName)) {
						subDirectory = source.GetDirectory(dirName);
					}

					if (subDirectory.Exists) {
						foreach (IFileSystemInfo info in subDirectory.GetContents(SearchContentOptions.AllDirectories | SearchContentOptions.ReplaceDeviceName)) {
							ret[info.Name] = GetContentInfo(info);
						}
					}
				}

				return ret;
			} catch (Exception e) {
				Loger.WriteLine("Parse Manifest.mbdb Error: ", e);
			}

			return null;
		}

		/// <summary>
		/// Uses the file's on-disk details when it still exists. Otherwise it reports the recorded
		/// time and length as a regular file.
		/// </summary>
		private NSDictionary GetContentInfo(BackupedFileInfo fileInfo) {
			if (fileInfo.FileInfo != null && fileInfo.FileInfo.Exists) {
				return GetContentInfo(fileInfo.FileInfo);
			}
			NSDictionary dict = new NSDictionary();
			dict.Add("DLFileModificationDate", fileInfo.LastWriteTime);
			dict.Add("DLFileSize", fileInfo.Length);
			dict.Add("DLFileType", "DLFileTypeRegular");
			return dict;
		}

		/// <summary>
		/// Describes a disk item in the DL format. Only regular files that are IFileInfo report a
		/// size, and any other type, including Unknown, reports size 0.
		/// </summary>
		private NSDictionary GetContentInfo(IFileSystemInfo itemInfo) {
			NSDictionary dict = new NSDictionary();
			dict.Add("DLFileModificationDate", itemInfo.LastWriteTime);
			string fileType = "DLFileTypeUnknown";
			long fileLength = 0;
			switch (itemInfo.FileType) {
				case FileSystemType.Directory:
					fileType = "DLFileTypeDirectory";
					break;
				case FileSystemType.File:
					fileType = "DLFileTypeRegular";
					if (itemInfo is IFileInfo)
						fileLength = ((IFileInfo) itemInfo).Length;
					break;
				case FileSystemType.Symlink:
					fileType = "DLFileTypeLink";
					break;
			}
			dict.Add("DLFileSize", fileLength);
			dict.Add("DLFileType", fileType);
			return dict;
		}

		private NSDictionary GetContentInfo(MBFileRecord item) {
			NSDictionary dict = new NSDictionary();
			dict.Add("DLFileModificationDate", item.TimeModified);
			dict.Add("DLFileSize", item.FileLength);
			string fileType;
			if (item.FileType == MbdbFileType.File) {
				fileType = "DLFileTypeRegular";
			} else if (item.FileType == MbdbFileType.Folder) {
				fileType = "DLFileTypeDirectory";
			} else if (item.FileType == MbdbFileType.Symlink) {
				fileType = "DLFileTypeLink";
			} else {
				fileType = "DLFileTypeUnknown";
			}
			dict.Add("DLFileType", fileType);
			return dict;
		}

		/// <summary>
		/// A synthetic directory entry with the current time and size 0, because the two-character
		/// folders listed from manifest records may not exist on disk.
		/// </summary>
		private NSDictionary GetContentDirInfo(string dirName) {
			NSDictionary dict = new NSDictionary();
			dict.Add("DLFileModificationDate", DateTime.Now);
			dict.Add("DLFileSize", 0);
			dict.Add("DLFileType", "DLFileTypeDirectory");
			return dict;
		}

		protected NSPropertyList GetInfoPList()
		{
			// The GUID is a new GUID in uppercase hex with the dashes removed (32 characters), so
			// each call gives a different value.
			NSDictionary nd = new NSDictionary();
			nd.Add("Build Version", this.Device.Info.BuildVersion);
			nd.Add("Device Name", this.Device.Info.DeviceName);
			nd.Add("Display Name", this.Device.Info.DisplayName);
			nd.Add("GUID", Guid.NewGuid().ToString().Replace("-", "").ToUpper());
			nd.Add("IMEI", this.Device.Info.IMEI);
			nd.Add("Last Backup Date", DateTime.Now.ToUniversalTime());
			nd.Add("Product Type", this.Device.Info.ProductType);
			nd.Add("Product Version", this.Device.Info.ProductVersion.ToString());
			nd.Add("Serial Number", this.Device.Info.SerialNumber);
			nd.Add("Target Identifier", this.Device.Info.UDID);
			nd.Add("Target Type", "Device");
			nd.Add("Unique Identifier", this.Device.Info.UDID.ToUpper());
			nd.Add("iTunes Version", "10.5.2");

			return new NSPropertyList(nd);
		}

		protected NSPropertyList GetIncBackupStatusPlist() {
			return GetBackupStatusPList(false);
		}

		protected NSPropertyList GetFullBackupStatusPList() {
			return GetBackupStatusPList(true);
		}

		/// <summary>
		/// Builds a "new" Status.plist with a fresh UUID and the current UTC time. The version is
		/// "3.0" for major version 10 or later and "2.4" below that, matching the Manifest.db split
		/// in OnPreExecute.
		/// </summary>
		protected NSPropertyList GetBackupStatusPList(bool isfullBackup) {
			NSDictionary dict = new NSDictionary();
			dict.Add("BackupState", "new");
			dict.Add("Date", DateTime.Now.ToUniversalTime());
			dict.Add("IsFullBackup", isfullBackup);
			dict.Add("SnapshotState", "finished");
			dict.Add("UUID", Guid.NewGuid().ToString());
			if(device.Info.ProductVersion.Major >= 10) {
				dict.Add("Version", "3.0");
			} else {
				dict.Add("Version", "2.4");
			}

			return new NSPropertyList(dict);
		}

		/// <summary>
		/// Same layout as GetBackupStatusPList, but the state is "empty" and it is never a full
		/// backup.
		/// </summary>
		protected NSPropertyList GetBackupEmptyStatusPList()
		{
			NSDictionary dict = new NSDictionary();
			dict.Add("BackupState", "empty");
			dict.Add("Date", DateTime.Now.ToUniversalTime());
			dict.Add("IsFullBackup", false);
			dict.Add("SnapshotState", "finished");
			dict.Add("UUID", Guid.NewGuid().ToString());
			if (device.Info.ProductVersion.Major >= 10) {
				dict.Add("Version", "3.0");
			} else {
				dict.Add("Version", "2.4");
			}

			return new NSPropertyList(dict);
		}

		public AMDevice Device {
			get { return device; }
		}

		public IMutableDirectoryInfo Source {
			get { return source; }
		}

		public event BackupFileEventHandler BeforeBackupFile;

		public event BackupFileEventHandler AfterBackupFile;

		public event BackupFileEventHandler BeforeRestoreFile;

		public event BackupFileEventHandler AfterRestoreFile;
		
		/****************************************Fields********************************/
		protected AMDevice device;
		/// <summary>
		/// Root of the local backup. Every relative path the device sends is resolved against this
		/// directory.
		/// </summary>
		protected IMutableDirectoryInfo source;
		/// <summary>
		/// Used only by Cancel in this class, which stops it. Nothing here assigns it, so it must
		/// be set elsewhere for Cancel to reach a live connection.
		/// </summary>
		protected BackupService backupService;
		protected string rootFolderName;
		/// <summary>
		/// File records for this session, keyed by file ID. They feed directory listings and
		/// renames, and failed or refused files are recorded too.
		/// </summary>
		protected IDictionary<string, BackupedFileInfo> backupedFiles;
		/// <summary>
		/// Files that were stored under a changed output name, keyed by file ID.
		/// </summary>
		protected IDictionary<string, BackupedFileInfo> redirectedFiles;
		protected IDictionary<string, string> manifestFiles;
		/// <summary>
		/// Manifest records keyed by file key, used for domain lookups. Null means none are loaded,
		/// and it is set back to null once a new manifest is received.
		/// </summary>
		protected IDictionary<string, MBFileRecord> mbdbfiles;
		protected IMutableFileInfo incmbdbFileInfo;
		/// <summary>
		/// Set once Manifest.mbdb or Manifest.db has been fully received. It is one of the
		/// conditions for accepting ManifestReferencesFileNotInBackup as success.
		/// </summary>
		protected bool receivedManifestmbdb;
		
		/// <summary>
		/// When false, listings include manifest records and OpenBackupFile may serve the "_inc"
		/// manifest.
		/// </summary>
		protected bool isFullBackup = true;

		protected int totalReceiveFileCount;
		protected long totalReceiveFileLength;
		protected int totalRestoreFileCount;
		protected long totalRestoreFileLength;
		/// <summary>
		/// 512 KiB buffer shared by SendFile, SendFileError and every receive path, so these must
		/// not run at the same time.
		/// </summary>
		private byte[] buffer = new byte[1024 * 512];
		protected bool isIOS10;
		protected bool isIOS12;
		private double startBackupPercent;
		private double backupWeight;
		protected long totalBackupFileLength;
		/// <summary>
		/// The device path prefix rewritten to OldPathPrefix in ReceiveFile. The replacement covers
		/// only the first iOS12PathPrefix.Length characters.
		/// </summary>
		private const string iOS12PathPrefix = "/.ba/";
		private const string OldPathPrefix = "/var/";
		
		protected BackupRestoreMode mode;
		protected bool enterRestoring;

		private static readonly Dictionary<string, string> domainPathMap;

		/// <summary>
		/// Parameter sent in the status reply to DLMessageCreateDirectory.
		/// </summary>
		public const string EmptyParamStr = "___EmptyParameterString___";
		public const string ManifestmbdbFileName = "Manifest.mbdb";
		public const string ManifestdbFileName = "Manifest.db";
		/************************InnerClasses********************/
		private enum DataCode : byte {
			Succes = 0,
			LocalError = 0x06,
			RemoteError = 0x0b,
			Data = 0x0c
		}
	}
}
