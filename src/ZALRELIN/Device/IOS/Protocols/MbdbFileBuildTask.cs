/*
 * Writes a Manifest.mbdb backup index for a device into a local file as a stream of binary
 * records. OnWork opens the target file, keeps a BinaryWriter over it in the writer field and
 * writes the header. If anything throws, it deletes the partial file and rethrows. The CameraRoll
 * helpers turn device directories, photo data files and camera database rows into records. Each
 * record goes through one WriteMbdbFileNode overload, which takes the next inode from maxNodeId
 * and writes big-endian fields ending in a property count byte; the caller must then write that
 * many property nodes. Strings and byte blobs share one length-prefixed encoding in which 0xFFFF
 * marks null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using ZALRELIN.Common;
using ZALRELIN.IO;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Protocols
{
	/// <summary>
	/// 创建mbdb文件
	/// </summary>
	class MbdbFileBuildTask : AsyncTask
	{
		/// <summary>
		/// 设备
		/// </summary>
		AMDevice device;
		/// <summary>
		/// 下载到本地的Manifest.mbdb文件
		/// </summary>
		IMutableFileInfo manifestDbFileInfo;
		/// <summary>
		/// 二进制流关联的文件
		/// </summary>
		BinaryWriter writer;
		/// <summary>
		/// 最大文件记录id
		/// </summary>
		uint maxNodeId;
		/// <summary>
		/// 是否创建空的数据库
		/// </summary>
		bool buildEmptydb;
		/// <summary>
		/// CameraRoll域名称
		/// </summary>
		const string cameraDomain = "CameraRollDomain";

		/// <summary>
		/// 新建mbdb文件.
		/// </summary>
		/// <param name="device"></param>
		/// <param name="manifestDbFileInfo"></param>
		/// <param name="buildEmptydb">是否创建空数据库</param>
		public MbdbFileBuildTask(AMDevice device, IMutableFileInfo manifestDbFileInfo, bool buildEmptydb)
		{
			this.device = device;
			this.manifestDbFileInfo = manifestDbFileInfo;
			this.buildEmptydb = buildEmptydb;
		}

		/// <summary>
		/// 创建Manifest.mbdb重建的任务
		/// </summary>
		/// <param name="device"></param>
		/// <param name="manifestDbFileInfo"></param>
		/// <param name="buildEmptydb"></param>
		/// <returns></returns>
		public static AsyncTask GetBuildTask(AMDevice device, IMutableFileInfo manifestDbFileInfo, bool buildEmptydb)
		{
			// Chooses the task by file name: a file named Manifest.db, in any letter case, goes to
			// MdbFileBuildTask, and any other name goes to this class.
			if (string.Equals(manifestDbFileInfo.Name, "Manifest.db", StringComparison.OrdinalIgnoreCase))
				return new MdbFileBuildTask(device, manifestDbFileInfo, buildEmptydb);
			else
				return new MbdbFileBuildTask(device, manifestDbFileInfo, buildEmptydb);
		}

		/// <summary>
		/// Manifest.mbdb文件的创建.
		/// </summary>
		protected override bool OnWork(object workUserState)
		{
			bool rebuildSucceed = false;

			Loger.WriteLine("Build Mbdb Start", LogLevel.Information);

			try
			{
				// The using block disposes the stream when writing ends, so writer must not be
				// used after this block.
				using (Stream stream = manifestDbFileInfo.Create(FileOptions.SequentialScan))
				{
					// Every Write, WriteData and WriteString helper writes through this shared
					// field, so it must be set before any node method runs.
					writer = new BinaryWriter(stream);

					// 写入头
					WriteManifestmbdb();
				}

				Loger.WriteLine("Build Mbdb Finished.", LogLevel.Information);
				rebuildSucceed = true;
			}
			catch (Exception ex)
			{
				// The half-written file is deleted and the exception rethrown, so OnWork either
				// returns true or throws.
				Loger.WriteLine("Build Mbdb Error: ", ex);
				manifestDbFileInfo.Delete();
				throw;
			}

			return rebuildSucceed;
		}

		/// <summary>
		/// 建立Manifest
		/// </summary>
		void WriteManifestmbdb()
		{
			// Every record written later follows these header bytes directly.
			byte[] header = new byte[] { 0x6D, 0x62, 0x64, 0x62, 0x05, 0x00 };	// mbdb 头部
			this.Write(header);
			if (!buildEmptydb)
			{
				if (IsCancelled)
					return;
			}
		}

		/// <summary>
		/// 创建CameraRoll域 
		/// </summary>
		void WriteCameraRollDomain()
		{
			// The domain root, Media and Media/DCIM directory records are written before any file
			// record. Each gets Link protection, its own fixed mode value and zero properties.
			WriteMbdbDirNode(cameraDomain, String.Empty, MbdbProtectionClass.Link, 0x41C9);
			WriteMbdbDirNode(cameraDomain, "Media", MbdbProtectionClass.Link, 0x41E8);
			WriteMbdbDirNode(cameraDomain, "Media/DCIM", MbdbProtectionClass.Link, 0x41E8);

			if (IsCancelled)
				return;

			// Photo data entries are stored under the Media prefix. Entries with an empty FullName
			// are skipped because no path can be built from them.
			foreach (IFileSystemInfo fileInfo in GetPhotoDataFiles())
			{
				if (IsCancelled)
					return;

				if (string.IsNullOrEmpty(fileInfo.FullName))
					continue;

				// A property count of 0 means these records carry no attribute nodes. Entries that
				// are neither a Directory nor a File write nothing in the called overload.
				WriteMbdbFileNode(cameraDomain, "Media", fileInfo, 0);
			}

			if (IsCancelled)
				return;

			foreach (string dirpath in GetCameraRollDomainDirs())
			{
				if (IsCancelled)
					return;

				// UnixPath.Combine joins each DCIM subdirectory FullName onto Media to form the
				// record path.
				WriteMbdbDirNode(cameraDomain, UnixPath.Combine("Media", dirpath), MbdbProtectionClass.Link, 0x41ED);
			}

			// Camera database errors are logged and swallowed. Records already written stay, and
			// the caller can go on writing after this method.
			try
			{
				string rebuildUuid = string.Empty;
				IEnumerable<CameraDB.PhotoInfo> photos = null;
				const bool IgnoreDBTime = false;

				// The device's photo resource lock is held while the camera database is loaded,
				// queried and written out.
				lock (device.GetResLock(AMDeviceResKey.Photo))
				{
					lock (device.GetResLock(AMDeviceResKey.Photo))
					{
						CameraDBLoadTask dbLoadTask = new CameraDBLoadTask(device, true, null, null);
						// ExecuteTask runs the load task, and photos are written only if it
						// succeeds and the database exists.
						if (this.ExecuteTask(dbLoadTask))
						{
							// The database is disposed when this block ends, after all of its
							// photo records are written.
							using (CameraDB db = dbLoadTask.CameraDB)
							{
								if (db.Exists)
								{
									// The rebuild UUID is read once and stored as the
									// dbRebuildUuid property of every photo record.
									rebuildUuid = db.GetRebuildUuid();
									photos = db.QueryCameraPhotos();
									if (photos != null)
									{
										foreach (CameraDB.PhotoInfo photo in photos)
										{
											// Returning on cancel leaves the using and lock
											// blocks, which release the database and the locks.
											if (IsCancelled)
												return;

											WriteMbdbCameraRollFileNode(cameraDomain, "Media", photo, rebuildUuid, IgnoreDBTime);
										}
									}
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Loger.Write("Build CameraRollDB Files Error: ", ex);
			}

			if (IsCancelled)
				return;
		}

		/// <summary>
		/// Writes one photo as a file record followed by its property nodes. Times come from the
		/// database row. If useFileTime is true and the device file exists, that file's access,
		/// write and creation times are used instead. Otherwise the access time stays default, and
		/// WriteMbdbFileNode replaces it with the modify time.
		/// </summary>
		void WriteMbdbCameraRollFileNode(string domain, string prefix, CameraDB.PhotoInfo photo, string dbRebuildUuid, bool useFileTime)
		{
			string filePath = UnixPath.Combine(photo.directory, photo.filename);

			// 获取文件的属性
			DateTime accessTime = default(DateTime);
			DateTime modifyTime = photo.TimeModified;
			DateTime createTime = photo.TimeCreated;
			if (useFileTime)
			{
				IFileSystemInfo file = device.FileService.GetFileInfo(filePath);
				if (file != null && file.Exists)
				{
					accessTime = file.LastAccessTime;
					modifyTime = file.LastWriteTime;
					createTime = file.CreationTime;
				}
			}

			// PropertyNode数量
			int propertyCount = 7;

			// propertyCount must equal the number of property nodes written below: seven fixed
			// ones, plus trashed and customLocation when present. For example, a trashed photo
			// with location data gives 9.
			if (photo.trashed > 0)
				propertyCount++;
			if (photo.locationdata != null)
				propertyCount++;

			// 写入文件节点
			this.WriteMbdbFileNode(
				domain, UnixPath.Combine(prefix, filePath),
				accessTime, modifyTime, createTime, (ulong)photo.filesize,
				0x81A4, MbdbProtectionClass.AccessAfterFirstUserAuth,
				propertyCount);

			// 写入属性
			this.WriteMbdbPropertyNode("com.apple.assetsd.assetType", (ushort)photo.assetype);
			this.WriteMbdbPropertyNode("com.apple.assetsd.avalanche.type", (ushort)0);
			// The photo uid is converted to a Guid, and that Guid's bytes are stored as the value.
			this.WriteMbdbPropertyNode("com.apple.assetsd.UUID", GuidHelper.GetBytes(CameraDB.GuidFrom(photo.uid)));
			this.WriteMbdbPropertyNode("com.apple.assetsd.dbRebuildUuid", dbRebuildUuid);
			this.WriteMbdbPropertyNode("com.apple.assetsd.originalFilename", photo.originfilename);
			// Both dates are stored as serialized property lists, not as epoch integers like the
			// record times.
			this.WriteMbdbPropertyNode("com.apple.assetsd.addedDate", PListHelper.ToPlist(new NSPropertyList(photo.TimeAdded)));
			this.WriteMbdbPropertyNode("com.apple.assetsd.customCreationDate", PListHelper.ToPlist(new NSPropertyList(photo.TimeCreated)));
			if (photo.trashed > 0)
				this.WriteMbdbPropertyNode("com.apple.assetsd.trashed", (ushort)photo.trashed);
			if (photo.locationdata != null)
				this.WriteMbdbPropertyNode("com.apple.assetsd.customLocation", photo.locationdata);
		}

		/// <summary>
		/// 枚举CameraRollDomain域下的目录
		/// </summary>
		/// <returns></returns>
		IEnumerable<string> GetCameraRollDomainDirs()
		{
			// Yields each directory name lazily, so the device is queried only as the caller
			// enumerates.
			foreach (IFileSystemInfo fileInfo in device.FileService.GetFilesInfo(this, "DCIM", FileSystemType.Directory, false))
			{
				yield return fileInfo.FullName;
			}
		}

		/// <summary>
		/// 枚举Photo数据文件
		/// </summary>
		/// <returns></returns>
		IEnumerable<IFileSystemInfo> GetPhotoDataFiles()
		{
			// PhotoData
			AFCDirectoryInfo dirModifyInfo = device.FileService.GetDirectoryInfo("PhotoData");
			// The enumeration is lazy: each IsCancelled check runs only when the caller asks for
			// the next item, and yield break ends the sequence early. Each top folder is yielded
			// before its contents when the device returns it.
			if (dirModifyInfo != null)
				yield return dirModifyInfo;

			// PhotoData/*
			if (IsCancelled) yield break;
			foreach (IFileSystemInfo fileInfo in device.FileService.GetFilesInfo(this, "PhotoData", FileSystemType.Directory | FileSystemType.File | FileSystemType.Symlink, "Sync", true))
			{
				yield return fileInfo;
			}

			// PhotoStreamsData
			if (IsCancelled) yield break;
			dirModifyInfo = device.FileService.GetDirectoryInfo("PhotoStreamsData");
			if (dirModifyInfo != null)
				yield return dirModifyInfo;

			// PhotoStreamsData/*
			if (IsCancelled) yield break;
			foreach (IFileSystemInfo fileInfo in device.FileService.GetFilesInfo(this, "PhotoStreamsData", FileSystemType.Directory | FileSystemType.File | FileSystemType.Symlink, true))
			{
				yield return fileInfo;
			}

			// DCIM/.MISC
			if (IsCancelled) yield break;
			foreach (IFileSystemInfo fileInfo in device.FileService.GetFilesInfo(this, "DCIM/.MISC", FileSystemType.Directory | FileSystemType.File | FileSystemType.Symlink, true))
			{
				yield return fileInfo;
			}

			// DCIM/.THMB
			if (IsCancelled) yield break;
			foreach (IFileSystemInfo fileInfo in device.FileService.GetFilesInfo(this, "DCIM/.THMB", FileSystemType.Directory | FileSystemType.File | FileSystemType.Symlink, true))
			{
				yield return fileInfo;
			}
		}

		/// <summary>
		/// 建立目录节点
		/// </summary>
		void WriteMbdbDirNode(string domain, string filePath, MbdbProtectionClass protection, int mode)
		{
			// Directory records take the current time for all three timestamps, a size of 0 and no
			// properties.
			DateTime now = DateTime.Now;
			WriteMbdbFileNode(domain, filePath, now, now, now, 0, mode, protection, 0);
		}

		/// <summary>
		/// 建立文件节点
		/// </summary>
		void WriteMbdbFileNode(string domain, string prefix, IFileSystemInfo file, int propertyCount)
		{
			string filePath = UnixPath.Combine(prefix, file.FullName);

			// Only directories and regular files produce a record. Any other type writes nothing,
			// and propertyCount is not used for it.
			if (file.FileType == FileSystemType.Directory)
				WriteMbdbFileNode(
					domain, filePath,
					file.LastAccessTime, file.LastWriteTime, file.CreationTime, 0, 
					0x41ED, default(MbdbProtectionClass), propertyCount);
			else if (file.FileType == FileSystemType.File)
			    WriteMbdbFileNode(
				    domain, filePath, 
				    file.LastAccessTime, file.LastWriteTime,file.CreationTime, (ulong)IFileSystemInfoHelper.GetLength(file), 
				    0x81A4, default(MbdbProtectionClass), propertyCount);
		}

		/// <summary>
		/// Writes one record in a fixed field order: domain, path, null link target, hash blob, a
		/// null string, mode, a zero, inode, two 501 values, three 32-bit epoch times, a 64-bit
		/// size, the protection byte and the property count byte. All integers are big-endian. The
		/// inode comes from pre-incrementing maxNodeId, so the first record gets 1 and each later
		/// one the next number.
		/// </summary>
		void WriteMbdbFileNode(
			string domain, string filePath,
			DateTime accessTime, DateTime modifyTime, DateTime createTime,
			ulong fileSize, int mode, MbdbProtectionClass protectionClass, int propertyCount, byte[] dataHash = null)
		{
			// domain
			WriteString(domain);

			// path
			WriteString(filePath);

			// linkTarget
			WriteString(null);

			// dataHash
			WriteData(dataHash);

			// Unknown
			uint inode = ++maxNodeId;
			WriteString(null);

			// mode
			Write(BEBitConverter.GetBytes((ushort)mode));

			// alwaysZero
			Write(BEBitConverter.GetBytes((uint)0));

			// inode
			Write(BEBitConverter.GetBytes(inode));

			// Media.URLId
			Write(BEBitConverter.GetBytes(501u));

			// Media.FolderId
			Write(BEBitConverter.GetBytes(501u));

			// File Time
			if (accessTime == default(DateTime))
				accessTime = modifyTime;
			// A default access time was replaced by modifyTime just above. Each time is cast to a
			// 32-bit unsigned count of seconds since 1970, so only dates from 1970 to early 2106
			// fit.
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(modifyTime)));
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(accessTime)));
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(createTime)));

			// File Size
			Write(BEBitConverter.GetBytes(fileSize));

			// protectionClass
			Write((byte)protectionClass);

			// numberOfAdditionalAttributes
			Write((byte)propertyCount);
		}

		/// <summary>
		/// 建立属性节点
		/// </summary>
		/// <param name="properties"></param>
		void WriteMbdbPropertiesNode(MBFileRecord.Property[] properties)
		{
			// A null array writes nothing. Cancelling stops before the next property.
			if (properties != null)
			{
				foreach (MBFileRecord.Property property in properties)
				{
					if (IsCancelled)
						return;
					WriteMbdbPropertyNode(property.Name, property.Value);
				}
			}
		}

		/// <summary>
		/// Converts a boxed value to bytes. Integers come out little-endian, unlike the big-endian
		/// record fields; for example, (ushort)1 becomes 01 00. Strings become UTF-8 and Guids go
		/// through GuidHelper. The type tests match exact boxed types, so a long, a bool or null
		/// gives null data, which is written as the 0xFFFF null marker.
		/// </summary>
		void WriteMbdbPropertyNode(string propertyName, object value)
		{
			byte[] data;

			if (value is byte)
			{
				data = new byte[] { (byte)value };
			}
			else if (value is short)
			{
				data = LEBitConverter.GetBytes((short)value);
			}
			else if (value is int)
			{
				data = LEBitConverter.GetBytes((int)value);
			}
			else if (value is ushort)
			{
				data = LEBitConverter.GetBytes((ushort)value);
			}
			else if (value is uint)
			{
				data = LEBitConverter.GetBytes((uint)value);
			}
			else if (value is string)
			{
				data = System.Text.Encoding.UTF8.GetBytes((string)value);
			}
			else if (value is Guid)
			{
				data = GuidHelper.GetBytes((Guid)value);
			}
			else
			{
				data = null;
			}

			this.WriteMbdbPropertyNode(propertyName, data);
		}

		/// <summary>
		/// 建立属性节点
		/// </summary>
		/// <param name="propertyName"></param>
		/// <param name="value"></param>
		void WriteMbdbPropertyNode(string propertyName, byte[] value)
		{
			// A null name skips the whole node, both name and value.
			if (propertyName != null)
			{
				WriteString(propertyName);
				WriteData(value);
			}
		}

		/// <summary>
		/// 写入二进制数据
		/// </summary>
		/// <param name="data"></param>
		void Write(byte[] data)
		{
			writer.Write(data);
		}

		/// <summary>
		/// 写入单个字节
		/// </summary>
		/// <param name="data"></param>
		void Write(byte data)
		{
			writer.Write(data);
		}

		/// <summary>
		/// 写入二进制数据
		/// </summary>
		/// <param name="value"></param>
		void WriteData(byte[] value)
		{
			if (value != null)
			{
				// The length is a big-endian ushort prefix. Blobs longer than 0xFFFE bytes are cut
				// to 0xFFFE, so a length never equals 0xFFFF, the null marker. An empty array
				// writes prefix 0 and no bytes, which stays distinct from null.
				int len = Math.Min(0xFFFE, value.Length);
				writer.Write(BEBitConverter.GetBytes((ushort)len));
				writer.Write(value, 0, len);
			}
			else
			{
				writer.Write(BEBitConverter.GetBytes((ushort)0xFFFF));
			}
		}

		/// <summary>
		/// 写入字符串
		/// </summary>
		/// <param name="value"></param>
		void WriteString(string value)
		{
			if (value != null)
			{
				// Uses the same prefix scheme as WriteData on the UTF-8 bytes. Truncation counts
				// bytes, so a cut at 0xFFFE can split a multi-byte character.
				byte[] text = Encoding.UTF8.GetBytes(value);
				int len = Math.Min(0xFFFE, text.Length);
				writer.Write(BEBitConverter.GetBytes((ushort)len));
				writer.Write(text, 0, len);
			}
			else
			{
				writer.Write(BEBitConverter.GetBytes((ushort)0xFFFF));
			}
		}
	}
}
