/*
 * Rewrites a Manifest.mbdb file from an in-memory collection of MBFileRecord entries. OnWork can
 * first sort a copy of the records by domain and then path. It opens the target file, writes the
 * header and then one record per entry, each followed by its property nodes. On any exception it
 * deletes the partial file and rethrows. Each record written gets a fresh inode from maxNodeId,
 * stored back on the MBFileRecord. The encoding uses big-endian integers, and strings and blobs
 * carry a length prefix where 0xFFFF marks null.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
	/// <summary>
	/// 修改mbdb文件的任务
	/// </summary>
	class MbdbFileRebuildTask : AsyncTask
	{
		/// <summary>
		/// 下载到本地的Manifest.mbdb文件
		/// </summary>
		IMutableFileInfo manifestFileInfo;

		/// <summary>
		/// 二进制流关联的文件
		/// </summary>
		BinaryWriter writer;

		/// <summary>
		/// 修改后的文件记录
		/// </summary>
		ICollection<MBFileRecord> files;

		/// <summary>
		/// 重建数据库前是否对文件列表重新排序
		/// </summary>
		bool resortFiles;

		/// <summary>
		/// 最大文件记录id
		/// </summary>
		uint maxNodeId;

		/// <summary>
		/// 修改mbdb文件.
		/// </summary>
		/// <param name="manfestDbFileInfo"></param>
		/// <param name="files"></param>
		/// <param name="resortFiles">是否重新对文件记录按域进行排序</param>
		public MbdbFileRebuildTask(IMutableFileInfo manfestDbFileInfo, ICollection<MBFileRecord> files, bool resortFiles)
		{
			this.manifestFileInfo = manfestDbFileInfo;
			this.files = files;
			this.resortFiles = resortFiles;
		}

		/// <summary>
		/// 创建Manifest.mbdb重建的任务
		/// </summary>
		/// <param name="manifestDbFileInfo"></param>
		/// <param name="files"></param>
		/// <param name="resortFiles"></param>
		/// <returns></returns>
		public static AsyncTask GetRebuildTask(IMutableFileInfo manifestDbFileInfo, ICollection<MBFileRecord> files, bool resortFiles)
		{
			// Chooses the task by extension: when Extension equals db in any letter case,
			// MdbFileRebuildTask is used, and otherwise this class.
			if (string.Equals(manifestDbFileInfo.Extension, "db", StringComparison.OrdinalIgnoreCase))
				return new MdbFileRebuildTask(manifestDbFileInfo, files, resortFiles);
			else
				return new MbdbFileRebuildTask(manifestDbFileInfo, files, resortFiles);
		}

		/// <summary>
		/// 修改Manifest.mbdb文件.
		/// </summary>
		protected override bool OnWork(object workUserState)
		{
			Loger.Trace(string.Format("Rebuild Mbdb Start, files:{0}", files.Count));

			bool rabuildSucceed = false;

			try
			{
				if (resortFiles)
				{
					// Sorting works on a new List, so the caller's collection keeps its order and
					// files then points at the sorted copy.
					var temp = new List<MBFileRecord>(files);
					SortByDomain(temp);
					files = temp;
				}

				using (Stream stream = manifestFileInfo.Create(FileOptions.SequentialScan))
				{
					writer = new BinaryWriter(stream);

					WriteManifestmbdb();

					// 写文件节点
					foreach (MBFileRecord file in files)
					{
						// On cancel the loop stops, the stream is closed, and OnWork goes on to
						// log completion and return true.
						if (IsCancelled)
							break;

						// Folders and all other records go through the same writer, because
						// WriteMbdbDirNode only forwards.
						if (file.FileType == MbdbFileType.Folder)
							WriteMbdbDirNode(file);
						else
							WriteMbdbFileNode(file);
					}
				}

				Loger.Trace("Rebuild Mbdb Finished.");
				rabuildSucceed = true;
			}
			catch (Exception ex)
			{
				Loger.WriteLine("Rebuild Mbdb Error: ", ex);
				manifestFileInfo.Delete();
				throw;
			}

			return rabuildSucceed;
		}

		/// <summary>
		/// 按域名称排序<br/>
		/// 文件列表需要按域名称排序后储存，因为备份的信息查找与恢复MBDB时都会, 检查域名称是否连续
		/// </summary>
		/// <param name="files"></param>
		void SortByDomain(List<MBFileRecord> files)
		{
			files.Sort(DomainCompare);
		}

		static int DomainCompare(MBFileRecord a, MBFileRecord b)
		{
			// string.Compare(string, string) is culture-sensitive and orders null first. Records
			// with equal Domain are ordered by Path; for example, all AppDomain records come
			// before HomeDomain ones, and within AppDomain a path of b comes before c.
			int result = string.Compare(a.Domain, b.Domain);
			if (result == 0)
				result = string.Compare(a.Path, b.Path);
			return result;
		}

		/// <summary>
		/// 向Mbdb文件写入头
		/// </summary>
		public void WriteManifestmbdb()
		{
			byte[] header = new byte[] { 0x6D, 0x62, 0x64, 0x62, 0x05, 0x00 };	// mbdb 头部
			this.Write(header);
		}

		/// <summary>
		/// 向Mbdb文件写入目录节点
		/// </summary>
		void WriteMbdbDirNode(MBFileRecord file)
		{
			this.WriteMbdbFileNode(file);
		}

		/// <summary>
		/// 向Mbdb文件写入文件节点
		/// </summary>
		void WriteMbdbFileNode(MBFileRecord file)
		{
			// 文件域名
			string domain = file.Domain;
			string filePath = file.Path;
			DateTime modifyTime = file.TimeModified;
			DateTime accessTime = file.TimeAccess;
			DateTime createTime = file.TimeCreated;
			long fileSize = file.FileLength;
			string dataHash = file.DataHash;
			MBFileRecord.Property[] properties = file.Properties;

			// domain
			WriteString(domain);

			// path
			WriteString(filePath);

			// linkTarget
			WriteString(file.LinkTarget);

			// dataHash
			if (!string.IsNullOrEmpty(dataHash))
			{
				try
				{
					// A hash that is not valid hex is written as null instead of failing the
					// rebuild. An empty or null hash is written as null too.
					WriteData(ByteArrayHelper.FromHex(dataHash));
				}
				catch
				{
					WriteData(null);
				}
			}
			else
			{
				WriteData(null);
			}

			// Unknown
			file.inode = ++maxNodeId;
			// Just before this line, file.inode takes the next maxNodeId value, so inodes follow
			// write order from 1 and the caller's records hold the new numbers afterward.
			WriteString(file.alwaysNull);

			// mode
			Write(BEBitConverter.GetBytes(file.Mode));

			// alwaysZero
			Write(BEBitConverter.GetBytes((uint)file.alwaysZero));

			// inode
			Write(BEBitConverter.GetBytes(file.inode));

			// Media.URLId
			Write(BEBitConverter.GetBytes(file.UserId));

			// Media.FolderId
			Write(BEBitConverter.GetBytes((uint)file.GroupId));

			// File Time
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(modifyTime)));
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(accessTime)));
			Write(BEBitConverter.GetBytes((uint)DateTimeUtils.ToEpoch1970(createTime)));

			// File Size
			Write(BEBitConverter.GetBytes((ulong)fileSize));

			// protectionClass
			Write((byte)file.ProtectionClass);

			// numberOfAdditionalAttributes
			Write(file.PropertyCount);

			// Properties
			if (file.PropertyCount > 0)
				WriteMbdbPropertiesNode(properties);
		}

		/// <summary>
		/// 建立属性节点
		/// </summary>
		/// <param name="properties"></param>
		void WriteMbdbPropertiesNode(MBFileRecord.Property[] properties)
		{
			// Called only when PropertyCount is above 0. The array length is not checked against
			// that count byte, so the two must agree for later records to stay aligned.
			if (properties != null)
			{
				foreach (MBFileRecord.Property property in properties)
				{
					WriteMbdbPropertyNode(property.Name, property.Value);
				}
			}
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
				// The ushort prefix is capped at 0xFFFE, keeping 0xFFFF free as the null marker.
				// An empty array writes prefix 0.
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
				// The prefix counts UTF-8 bytes, so text longer than 0xFFFE bytes is cut, possibly
				// in the middle of a character.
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
