/*
 * Reads and writes a backup manifest in a big-endian binary format: a fixed six-byte header, then
 * file records made of length-prefixed strings and data, a 40-byte fixed block and a list of
 * name/value properties. Records are read from the source as needed until a full load is required.
 * Updates and deletions made before that are held in the files dictionary and in removeItems, and
 * Load merges them over the file's records. When something has changed, Save rewrites the whole
 * file from the merged dictionary; it runs from Dispose and when EndUpdate brings the nesting
 * count back to zero. Searches stream records through checks on type, domain, path and extension.
 */
using System;
using System.Collections.Generic;

namespace ZALRELIN.Device.IOS.Protocols{
    internal class BackupManifestMBDB : System.IDisposable, IBackupManifestDB {
        private IFileProvider source;
        /// <summary>
        /// Keyed by FileId. Before Load it holds only records changed in memory; after Load it
        /// holds every record, with in-memory ones taking priority over those read from the file.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, MBFileRecord> files = new System.Collections.Generic.Dictionary<string, MBFileRecord>();
        private bool needCreate;
        /// <summary>
        /// Nesting depth of BeginUpdate/EndUpdate; Save runs when EndUpdate brings it back to zero.
        /// </summary>
        private int updateCount;
        /// <summary>
        /// Set by every mutating call and cleared at the start of Save, so a Save with no new
        /// changes writes nothing.
        /// </summary>
        private bool modified;
        /// <summary>
        /// Once true, GetItems and GetItem answer from the dictionary instead of the file; Clear
        /// also sets it so the file's old records are never merged back.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Ids deleted before Load; only the keys matter. Load skips file records with these ids
        /// and then discards the set.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, string> removeItems;
        /// <summary>
        /// Only valid inside Save's using block; every Write helper goes through it.
        /// </summary>
        private System.IO.BEBinaryWriter writer;
        private int maxNodeId = 0;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="fileName">Manifest文件名</param>
        /// <param name="needCreate">不存在时是否创建</param>
        public BackupManifestMBDB(string fileName, bool needCreate) {
            this.source = new MutableFileInfo(fileName);
            this.needCreate = needCreate;
        }

        public BackupManifestMBDB(IFileProvider source, bool needCreate) {
            this.source = source;
            this.needCreate = needCreate;
        }

        #region cleanup

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose() {
            // Disposing persists pending changes by running Save, which does nothing when no
            // mutation happened.
            this.Save();
        }

        #endregion cleanup

        private void Load() {
            if (!this.loaded) {
                var old = this.files;
                var newdic = new System.Collections.Generic.Dictionary<string, MBFileRecord>();
                // GetItems still reads from the file here because loaded stays false until the end
                // of this method.
                foreach (var item in this.GetItems()) {
                    // Records already in memory were set by UpdateItem before loading and must
                    // win, so the file's copy is skipped here and the in-memory one is copied in
                    // below.
                    if (old.ContainsKey(item.FileId))
                        continue;
                    // Ids deleted before loading are dropped so the deletion survives the merge.
                    if (this.removeItems != null && this.removeItems.ContainsKey(item.FileId))
                        continue;
                    newdic[item.FileId] = item;
                }
                foreach (var pair in old) {
                    newdic[pair.Key] = pair.Value;
                }

                // The deletion list is no longer needed once the merged dictionary replaces the
                // file's contents.
                this.removeItems = null;
                this.files = newdic;
                this.loaded = true;
            }
        }

        private void Save() {
            if (this.modified) {
                // The flag is cleared before any work, so calling Save again with no new changes
                // does nothing.
                this.modified = false;
                if (!this.loaded) {
                    // Loading first merges the file's records into the dictionary; without it the
                    // rewrite would drop every record not changed in memory.
                    this.Load();
                }
                // Only a source that can also be written is saved; for any other provider the
                // changes stay in memory only.
                IFileConsumer file = this.source as IFileConsumer;
                if (file != null) {
                    // The writer is stored in the field so the Write helpers can reach it for the
                    // duration of this block.
                    using (this.writer = new System.IO.BEBinaryWriter(file.Create())) {
                        // These are the same six bytes that GetItems checks on read.
                        byte[] header = { 0x6D, 0x62, 0x64, 0x62, 0x05, 0x00 };
                        this.Write(header);
                        // Records are written in dictionary enumeration order, which need not
                        // match their order in the old file.
                        foreach (var item in this.files.Values) {
                            WriteMbdbFileNode(item);
                        }
                    }
                }
            }
        }

        #region IBackupManifestDB 成员

        public bool Exists { get { return this.source.Exists; } }

        /// <summary>
        /// 获取所有项目
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<MBFileRecord> GetItems() {
            {
                // Because this is an iterator, the loaded check runs on the first MoveNext, not
                // when GetItems is called.
                if (this.loaded) {
                    foreach (var item in this.files.Values) {
                        yield return item;
                    }
                } else {
                    // This path reads only what the file contains, so records changed or deleted
                    // in memory before Load are not reflected here.
                    byte[] buff = new byte[6];
                    using (var stream = this.source.OpenRead(System.IO.FileOptions.SequentialScan))
                    using (System.IO.BEBinaryReader f = new System.IO.BEBinaryReader(stream, new System.Text.UTF8Encoding(false))) {
                        stream.Read(buff, 0, 6);
                        // BitConverter.ToString gives uppercase hex pairs joined by dashes, so the
                        // header must match byte for byte. Anything else throws, including a file
                        // shorter than six bytes, because the unread part of the buffer stays
                        // zero.
                        if (System.BitConverter.ToString(buff, 0) != "6D-62-64-62-05-00")
                            throw (new Exception("bad .mbdb file"));
                        // Records are parsed back to back until the stream ends. The stream stays
                        // open while the caller enumerates and closes when enumeration finishes or
                        // is disposed.
                        while (stream.Position < stream.Length) {
                            yield return this.Parse(f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null condition list matches every record, while an empty array matches none. Otherwise
        /// a record passes when any single condition accepts it on all four tests.
        /// </summary>
        private static bool IsSearchCondition(MBFileRecord record, params BackupSearchRole[] conditions) {
            bool hasAdd = false;
            if (conditions == null) {
                hasAdd = true;
            } else {
                foreach (var condition in conditions) {
                    // The bitwise test requires every bit of the record's FileType to be set in
                    // SearchType, so SearchType acts as a set of allowed types.
                    if ((record.FileType & condition.SearchType) == record.FileType
                        && IsAddDomain(record.Domain, condition.Domain, condition.DomainMatchType)
                        && IsAddRelativePath(record.Path, condition.RelativePath, condition.PathMatchType)
                        && IsAddExtensions(record.Path, condition.Extensions)) {
                        return true;
                    }
                }
            }
            return hasAdd;
        }

        /// <summary>
        /// A null or empty condition domain accepts any domain. Otherwise the match type chooses a
        /// prefix, suffix, substring or exact comparison, and an unlisted match type rejects.
        /// Contains and == compare ordinally, while single-argument StartsWith and EndsWith use the
        /// current culture.
        /// </summary>
        private static bool IsAddDomain(string domain, string conditionDomain, BackupPathMatchType matchType) {
            bool hasAdd = false;
            if (!string.IsNullOrEmpty(conditionDomain)) {
                switch (matchType) {
                    case BackupPathMatchType.StartFuzzy:
                        hasAdd = domain.StartsWith(conditionDomain);
                        break;
                    case BackupPathMatchType.EndFuzzy:
                        hasAdd = domain.EndsWith(conditionDomain);
                        break;
                    case BackupPathMatchType.Fuzzy:
                        hasAdd = domain.Contains(conditionDomain);
                        break;
                    case BackupPathMatchType.Exact:
                        hasAdd = domain == conditionDomain;
                        break;
                    default:
                        break;
                }
            } else {
                hasAdd = true;
            }
            return hasAdd;
        }

        /// <summary>
        /// Same rules as IsAddDomain, applied to the record's path. For example, StartFuzzy with
        /// "Library/" accepts "Library/Preferences/a.plist", but EndFuzzy with the same value does
        /// not.
        /// </summary>
        private static bool IsAddRelativePath(string path, string relativePath, BackupPathMatchType matchType) {
            bool hasAdd = false;
            if (!string.IsNullOrEmpty(relativePath)) {
                switch (matchType) {
                    case BackupPathMatchType.StartFuzzy:
                        hasAdd = path.StartsWith(relativePath);
                        break;
                    case BackupPathMatchType.EndFuzzy:
                        hasAdd = path.EndsWith(relativePath);
                        break;
                    case BackupPathMatchType.Fuzzy:
                        hasAdd = path.Contains(relativePath);
                        break;
                    case BackupPathMatchType.Exact:
                        hasAdd = path == relativePath;
                        break;
                    default:
                        break;
                }
            } else {
                hasAdd = true;
            }
            return hasAdd;
        }

        /// <summary>
        /// Extensions are given without a dot; the dot is added and the comparison ignores case. So
        /// "jpg" matches "DCIM/IMG.JPG" but not "DCIM/IMGjpg". A null or empty list accepts every
        /// path.
        /// </summary>
        private static bool IsAddExtensions(string path, string[] extensions) {
            bool hasAdd = false;
            if (extensions != null && extensions.Length > 0) {
                foreach (var extension in extensions) {
                    if (path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)) {
                        hasAdd = true;
                        break;
                    }
                }
            } else {
                hasAdd = true;
            }
            return hasAdd;
        }

        /// <summary>
        /// Reads one record starting at the current stream position, in the same field order that
        /// WriteMbdbFileNode writes them.
        /// </summary>
        private MBFileRecord Parse(System.IO.BEBinaryReader reader) {
            byte[] buffer = new Byte[40];
            var record = new MBFileRecord();
            record.Recordlen = 0;
            // Position and Recordlen together locate this record's bytes within the file.
            record.Position = reader.BaseStream.Position;
            int nLen = 0;
            record.Domain = this.ReadString(reader, out nLen);
            record.Path = this.ReadString(reader, out nLen);
            record.LinkTarget = this.ReadString(reader, out nLen);
            record.hashData = ReadData(reader, out nLen);
            // This slot comes back as text when every byte is printable ASCII and as hex
            // otherwise; Save always writes it back as absent.
            record.alwaysNull = ReadStringOrHex(reader, out nLen);
            // The fixed block is 40 bytes: mode at 0 (2 bytes), a 4-byte field at 2, inode at 6,
            // user at 10, group at 14, three 4-byte Unix-second times at 18, 22 and 26, an 8-byte
            // length at 30, protection class at 38 and property count at 39.
            reader.Read(buffer, 0, 40);
            record.Mode = ZALRELIN.Common.BEBitConverter.ToUInt16(buffer, 0);
            record.FileType = GetBackupFileType(record.Mode);
            record.alwaysZero = ZALRELIN.Common.BEBitConverter.ToInt32(buffer, 2);
            record.inode = ZALRELIN.Common.BEBitConverter.ToUInt32(buffer, 6);
            record.UserId = ZALRELIN.Common.BEBitConverter.ToUInt32(buffer, 10);
            record.GroupId = ZALRELIN.Common.BEBitConverter.ToInt32(buffer, 14);
            record.TimeModified = System.DateTimeUtils.DateTimeFrom1970(ZALRELIN.Common.BEBitConverter.ToUInt32(buffer, 18));
            record.TimeAccess = System.DateTimeUtils.DateTimeFrom1970(ZALRELIN.Common.BEBitConverter.ToUInt32(buffer, 22));
            record.TimeCreated = System.DateTimeUtils.DateTimeFrom1970(ZALRELIN.Common.BEBitConverter.ToUInt32(buffer, 26));
            record.FileLength = ZALRELIN.Common.BEBitConverter.ToInt64(buffer, 30);
            record.ProtectionClass = (MbdbProtectionClass)buffer[38];
            record.PropertyCount = buffer[39];
            // maxinode is static, so it tracks the largest inode across every manifest parsed in
            // the process, not just this one.
            if (record.inode > MBFileRecord.maxinode) {
                MBFileRecord.maxinode = record.inode;
            }
            record.Properties = new MBFileRecord.Property[record.PropertyCount];
            // Each property is a length-prefixed name followed by length-prefixed raw data.
            for (int i = 0; i < record.PropertyCount; i++) {
                record.Properties[i].Name = this.ReadString(reader, out nLen);
                record.Properties[i].Value = ReadData(reader, out nLen);
            }

            // The key is derived from domain and path by BackupService rather than read from the
            // file.
            record.Key = BackupService.GetBackupFileId(record.Domain, record.Path);
            // For example, a record that starts at offset 6 and ends at offset 180 gets a
            // Recordlen of 174.
            record.Recordlen = (int)(reader.BaseStream.Position - record.Position);
            return record;
        }

        /// <summary>
        /// 搜索项目
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<MBFileRecord> SearchItems(params BackupSearchRole[] conditions) {
            // Filtering is lazy and goes through GetItems, so before Load it sees only the file's
            // contents.
            foreach (var @record in this.GetItems()) {
                if (IsSearchCondition(record, conditions))
                    yield return record;
            }
        }

        /// <summary>
        /// 获取项目
        /// </summary>
        /// <returns></returns>
        public MBFileRecord GetItem(string fileId) {
            // Once loaded, the lookup uses the dictionary's default comparer, which is
            // case-sensitive; the unloaded scan below compares ids ignoring case.
            if (this.loaded) {
                MBFileRecord record;
                this.files.TryGetValue(fileId, out record);
                return record;
            } else {
                MBFileRecord record;
                // A pending in-memory record is returned directly. An id deleted before Load
                // returns null, because the failed dictionary lookup left record null.
                if (this.files.TryGetValue(fileId, out record) || this.removeItems != null && this.removeItems.ContainsKey(fileId))
                    return record;
                // Otherwise the file is scanned up to the first match, which can mean reading the
                // whole file on every call.
                foreach (var item in this.GetItems()) {
                    if (string.Equals(item.FileId, fileId, StringComparison.OrdinalIgnoreCase))
                        return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Forces a full load and returns the live dictionary. Edits made through it do not set
        /// modified, so they are saved only if some mutating call also runs before Save.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, MBFileRecord> Files { get { this.Load(); return this.files; } }

        /// <summary>
        /// 更新记录
        /// </summary>
        public bool UpdateItem(MBFileRecord record) {
            // Works without loading: the record sits in the dictionary and overrides the file's
            // copy when Load merges them.
            this.modified = true;
            this.files[record.FileId] = record;
            return true;
        }

        public bool UpdateItems(System.Collections.Generic.IEnumerable<MBFileRecord> records) {
            this.modified = true;
            foreach (var record in records) {
                this.files[record.FileId] = record;
            }
            return true;
        }

        public bool DeleteItem(string fileId) {
            this.modified = true;
            // Before load, the id is remembered so that Load drops the file's copy. The return
            // value only reports whether a record was in memory, so deleting an id that exists
            // only in the file returns false even though the deletion is recorded.
            if (!this.loaded) {
                if (this.removeItems == null) {
                    this.removeItems = new Dictionary<string, string>();
                }
                this.removeItems[fileId] = string.Empty;
            }
            return this.files.Remove(fileId);
        }

        public void Clear() {
            this.modified = true;
            // Marking the manifest as loaded stops the file's records from being merged back, so
            // the next Save writes only the header.
            this.loaded = true;
            this.files.Clear();
        }

        public void BeginUpdate() {
            updateCount++;
        }

        public void EndUpdate() {
            updateCount--;
            // Nested pairs defer saving: Begin, Begin, End leaves the count at 1 and saves
            // nothing, and the final End brings it to 0 and saves.
            if (updateCount == 0) {
                Save();
            }
        }

        private static MbdbFileType GetBackupFileType(UInt16 mode) {
            MbdbFileType recordtype = MbdbFileType.Folder;
            // Modes 0x8000 to 0x9FFF map to File and 0xA000 to 0xAFFF map to Symlink. Any other
            // value, including zero, becomes Folder. For example, 0x81A4 gives File and 0xA1ED
            // gives Symlink.
            if ((mode >= 0x8000) && (mode < 0xA000)) {
                recordtype = MbdbFileType.File;
            } else if ((mode >= 0xA000) && (mode < 0xB000)) {
                recordtype = MbdbFileType.Symlink;
            }
            return recordtype;
        }

        /// <summary>
        /// Strings are a big-endian 16-bit byte count followed by UTF-8 bytes, and a count of
        /// 0xFFFF marks an absent value that yields null. nLen reports the bytes consumed, for
        /// example 2 + 5 = 7 for a five-byte string.
        /// </summary>
        private string ReadString(System.IO.BEBinaryReader reader, out int nLen) {
            nLen = 0;
            var length = reader.ReadUInt16();
            nLen += 2;
            if (length == 0xffff) {
                return null;
            }
            byte[] buffer = new byte[length];
            reader.Read(buffer, 0, length);

            nLen += length;
            var value = System.Text.Encoding.UTF8.GetString(buffer, 0, length);
            var normalized = string.Empty;
            try {
                // Normalizing to composed form lets decomposed names compare equal to composed
                // input. Normalize throws on invalid code points, and in that case the decoded
                // text is kept as it is.
                normalized = value.Normalize(System.Text.NormalizationForm.FormC);
            } catch {
                normalized = value;
            }
            return normalized;
        }

        /// <summary>
        /// Uses the same length prefix as ReadString but returns the raw bytes; 0xFFFF yields null,
        /// while a length of zero yields an empty array.
        /// </summary>
        private static byte[] ReadData(System.IO.BEBinaryReader reader, out int nLen) {
            nLen = 0;
            byte[] buffer = null;
            UInt16 length = reader.ReadUInt16();
            nLen += 2;
            if (length == 0xffff) {
                return null;
            }
            nLen += length;
            buffer = new byte[length];
            reader.Read(buffer, 0, length);
            return buffer;
        }

        private static string ReadStringOrHex(System.IO.BEBinaryReader reader, out int nLen) {
            nLen = 0;
            var length = reader.ReadUInt16();
            nLen += 2;
            if (length == 0xffff) {
                return null;
            }
            byte[] buffer = new byte[length];
            reader.Read(buffer, 0, length);

            nLen += length;

            int i = 0;
            // The loop stops at the first byte outside 0x20 to 0x7F. Reaching the end means every
            // byte is printable, so bytes 41 42 become "AB", while any control or high byte turns
            // the whole value into hex.
            for (i = 0; i < length; i++) {
                if ((buffer[i] < 0x20) || (buffer[i] >= 0x80))
                    break;
            }
            if (i == length) {
                return System.Text.Encoding.UTF8.GetString(buffer, 0, length);
            }
            return System.ByteArrayHelper.ToHexString(buffer, 0, length, true);
        }

        private void WriteMbdbFileNode(MBFileRecord item) {
            WriteString(item.Domain);
            WriteString(item.Path);
            WriteString(item.LinkTarget);
            // The hash goes into the slot that Parse reads as hashData, converted from DataHash by
            // ToBinHex and written as length-prefixed data.
            WriteData(System.StringUtils.ToBinHex(item.DataHash));
            this.maxNodeId++;
            // Writes the absent marker into the slot that Parse reads with ReadStringOrHex.
            WriteString(null);
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes(item.Mode));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((UInt32)(item.alwaysZero)));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes(item.inode));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes(item.UserId));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((UInt32)(item.GroupId)));
            var TimeAccess = item.TimeAccess;
            var TimeModified = item.TimeModified;
            // An unset access time is replaced by the modification time before conversion.
            if (TimeAccess == default(DateTime)) {
                TimeAccess = TimeModified;
            }
            // Times are written as 32-bit Unix seconds and the length as 64 bits, matching offsets
            // 18 to 37 of the fixed block that Parse reads.
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((uint)System.DateTimeUtils.ToEpoch1970(TimeModified)));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((uint)System.DateTimeUtils.ToEpoch1970(TimeAccess)));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((uint)System.DateTimeUtils.ToEpoch1970(item.TimeCreated)));
            this.Write(ZALRELIN.Common.BEBitConverter.GetBytes((ulong)item.FileLength));
            this.Write((byte)item.ProtectionClass);
            this.Write(item.PropertyCount);
            this.WriteMbdbPropertiesNode(item.Properties);
        }

        private void WriteMbdbPropertiesNode(MBFileRecord.Property[] properties) {
            // A null array writes nothing, and WriteMbdbPropertyNode skips any property with a
            // null name.
            if (properties != null) {
                foreach (var property in properties) {
                    this.WriteMbdbPropertyNode(property.Name, property.Value);
                }
            }
        }

        /// <summary>
        /// Converts a typed value to bytes: integers little-endian through LEBitConverter, unlike
        /// the big-endian record fields; strings as UTF-8; Guids through GuidHelper. Any other
        /// type, including null, becomes null and is written as the absent marker.
        /// </summary>
        private void WriteMbdbPropertyNode(string propertyName, object value) {
            byte[] bytes;
            if (value is byte) {
                bytes = new[] { (byte)value };
            } else if (value is short) {
                bytes = ZALRELIN.Common.LEBitConverter.GetBytes((short)value);
            } else if (value is int) {
                bytes = ZALRELIN.Common.LEBitConverter.GetBytes((int)value);
            } else if (value is ushort) {
                bytes = ZALRELIN.Common.LEBitConverter.GetBytes((ushort)value);
            } else if (value is uint) {
                bytes = ZALRELIN.Common.LEBitConverter.GetBytes((uint)value);
            } else if (value is string) {
                bytes = System.Text.Encoding.UTF8.GetBytes((string)value);
            } else if (value is Guid) {
                bytes = ZALRELIN.Common.GuidHelper.GetBytes((Guid)value);
            } else {
                bytes = null;
            }
            this.WriteMbdbPropertyNode(propertyName, bytes);
        }

        private void WriteMbdbPropertyNode(string propertyName, byte[] value) {
            // A property without a name is left out entirely, name and value.
            if (propertyName != null) {
                this.WriteString(propertyName);
                this.WriteData(value);
            }
        }

        private void Write(byte[] data) {
            this.writer.Write(data);
        }

        private void Write(byte data) {
            this.writer.Write(data);
        }

        private void WriteData(byte[] value) {
            if (value != null) {
                // 0xFFFF is reserved for null, so lengths are capped at 0xFFFE: a 70,000-byte
                // value is written with a length of 65,534 and only its first 65,534 bytes.
                var length = Math.Min(0xfffe, value.Length);
                this.writer.Write(ZALRELIN.Common.BEBitConverter.GetBytes((ushort)length));
                this.writer.Write(value, 0, length);
            } else {
                this.writer.Write(ZALRELIN.Common.BEBitConverter.GetBytes((ushort)0xffff));
            }
        }

        private void WriteString(string value) {
            if (value != null) {
                var bytes = System.Text.Encoding.UTF8.GetBytes(value);
                // The cap counts UTF-8 bytes rather than characters, and null is written as the
                // 0xFFFF marker that ReadString turns back into null.
                var length = Math.Min(0xfffe, bytes.Length);
                this.writer.Write(ZALRELIN.Common.BEBitConverter.GetBytes((ushort)length));
                this.writer.Write(bytes, 0, length);
            } else {
                this.writer.Write(ZALRELIN.Common.BEBitConverter.GetBytes((ushort)0xffff));
            }
        }

        #endregion
    }
}
