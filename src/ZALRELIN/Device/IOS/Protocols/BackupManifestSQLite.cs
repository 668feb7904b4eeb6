using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// The Manifest.db of an iOS 10 (and later) backup: the Files table (fileID, domain, relativePath, flags, file),
    /// where file is the record's keyed archive (an MBFile).
    /// </summary>
    internal class BackupManifestSQLite : IBackupManifestDB
    {
        private readonly string fileName;
        private readonly bool create;
        private SQLiteConnection connection;
        private SQLiteTransaction transaction;
        private int updateCount;
        private Dictionary<string, MBFileRecord> files;

        public BackupManifestSQLite(string fileName, bool create)
        {
            this.fileName = fileName;
            this.create = create;
        }

        public bool Exists
        {
            get { return File.Exists(this.fileName); }
        }

        public IEnumerable<MBFileRecord> GetItems()
        {
            if (this.files != null)
            {
                foreach (MBFileRecord record in this.files.Values)
                {
                    yield return record;
                }
                yield break;
            }
            SQLiteConnection db = this.Open();
            if (db == null)
            {
                yield break;
            }
            using (SQLiteCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT fileID, domain, relativePath, flags, file FROM Files";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        yield return ReadRecord(reader);
                    }
                }
            }
        }

        public IEnumerable<MBFileRecord> SearchItems(params BackupSearchRole[] conditions)
        {
            foreach (MBFileRecord record in this.GetItems())
            {
                if (IsSearchCondition(record, conditions))
                {
                    yield return record;
                }
            }
        }

        public MBFileRecord GetItem(string fileId)
        {
            if (this.files != null)
            {
                MBFileRecord found;
                this.files.TryGetValue(fileId, out found);
                return found;
            }
            SQLiteConnection db = this.Open();
            if (db == null)
            {
                return null;
            }
            using (SQLiteCommand command = db.CreateCommand())
            {
                command.CommandText = "SELECT fileID, domain, relativePath, flags, file FROM Files WHERE fileID = @id COLLATE NOCASE";
                command.Parameters.AddWithValue("@id", fileId);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? ReadRecord(reader) : null;
                }
            }
        }

        public Dictionary<string, MBFileRecord> Files
        {
            get
            {
                if (this.files == null)
                {
                    Dictionary<string, MBFileRecord> map = new Dictionary<string, MBFileRecord>();
                    foreach (MBFileRecord record in this.GetItems())
                    {
                        map[record.FileId] = record;
                    }
                    this.files = map;
                }
                return this.files;
            }
        }

        public bool UpdateItem(MBFileRecord record)
        {
            return this.UpdateItems(new MBFileRecord[] { record });
        }

        public bool UpdateItems(IEnumerable<MBFileRecord> records)
        {
            SQLiteConnection db = this.Open();
            if (db == null)
            {
                return false;
            }
            this.BeginUpdate();
            try
            {
                using (SQLiteCommand command = db.CreateCommand())
                {
                    command.CommandText = "INSERT OR REPLACE INTO Files (fileID, domain, relativePath, flags, file) VALUES (@id, @domain, @path, @flags, @file)";
                    foreach (MBFileRecord record in records)
                    {
                        if (AsyncTask.RunningIsCancelled)
                        {
                            return false;
                        }
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@id", record.FileId);
                        command.Parameters.AddWithValue("@domain", record.Domain);
                        command.Parameters.AddWithValue("@path", record.Path ?? string.Empty);
                        command.Parameters.AddWithValue("@flags", (int)record.FileType);
                        command.Parameters.AddWithValue("@file", (object)record.GetProperties() ?? DBNull.Value);
                        command.ExecuteNonQuery();
                        if (this.files != null)
                        {
                            this.files[record.FileId] = record;
                        }
                    }
                }
            }
            finally
            {
                this.EndUpdate();
            }
            return true;
        }

        public bool DeleteItem(string fileId)
        {
            SQLiteConnection db = this.Open();
            if (db == null)
            {
                return false;
            }
            if (this.files != null)
            {
                this.files.Remove(fileId);
            }
            using (SQLiteCommand command = db.CreateCommand())
            {
                command.CommandText = "DELETE FROM Files WHERE fileID = @id COLLATE NOCASE";
                command.Parameters.AddWithValue("@id", fileId);
                return command.ExecuteNonQuery() > 0;
            }
        }

        public void Clear()
        {
            SQLiteConnection db = this.Open();
            if (db == null)
            {
                return;
            }
            using (SQLiteCommand command = db.CreateCommand())
            {
                command.CommandText = "DELETE FROM Files";
                command.ExecuteNonQuery();
            }
            this.files = new Dictionary<string, MBFileRecord>();
        }

        public void BeginUpdate()
        {
            SQLiteConnection db = this.Open();
            if (db != null && this.updateCount++ == 0)
            {
                this.transaction = db.BeginTransaction();
            }
        }

        public void EndUpdate()
        {
            if (this.updateCount > 0 && --this.updateCount == 0 && this.transaction != null)
            {
                this.transaction.Commit();
                this.transaction.Dispose();
                this.transaction = null;
            }
        }

        public void Dispose()
        {
            if (this.transaction != null)
            {
                this.transaction.Commit();
                this.transaction.Dispose();
                this.transaction = null;
                this.updateCount = 0;
            }
            if (this.connection != null)
            {
                this.connection.Close();
                this.connection.Dispose();
                this.connection = null;
            }
        }

        /// <summary>
        /// The open connection; null when the file is missing and may not be created.
        /// </summary>
        private SQLiteConnection Open()
        {
            if (this.connection == null)
            {
                bool exists = this.Exists;
                if (!exists && !this.create)
                {
                    return null;
                }
                if (!exists)
                {
                    string dir = Path.GetDirectoryName(this.fileName);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                SQLiteConnection db = new SQLiteConnection("Data Source=" + this.fileName + ";Pooling=False");
                db.Open();
                using (SQLiteCommand command = db.CreateCommand())
                {
                    command.CommandText =
                        "CREATE TABLE IF NOT EXISTS Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB);" +
                        "CREATE INDEX IF NOT EXISTS FilesDomainIdx ON Files(domain);" +
                        "CREATE INDEX IF NOT EXISTS FilesRelativePathIdx ON Files(relativePath);" +
                        "CREATE INDEX IF NOT EXISTS FilesFlagsIdx ON Files(flags);" +
                        "CREATE TABLE IF NOT EXISTS Properties (key TEXT PRIMARY KEY, value BLOB);";
                    command.ExecuteNonQuery();
                }
                this.connection = db;
            }
            return this.connection;
        }

        private static MBFileRecord ReadRecord(SQLiteDataReader reader)
        {
            MBFileRecord record = null;
            string relativePath = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            int flags = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3));
            if (!reader.IsDBNull(4))
            {
                byte[] blob = (byte[])reader.GetValue(4);
                if (blob.Length > 0)
                {
                    record = new NSKeyedUnarchiver(blob).DecodeObject<MBFileRecord>("root");
                }
            }
            if (record == null)
            {
                record = new MBFileRecord();
            }
            record.Key = reader.GetString(0);
            record.Domain = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            if (string.IsNullOrEmpty(record.Path))
            {
                record.Path = relativePath;
            }
            switch (flags)
            {
                case (int)MbdbFileType.File:
                case (int)MbdbFileType.Folder:
                case (int)MbdbFileType.Symlink:
                    record.FileType = (MbdbFileType)flags;
                    break;
                default:
                    record.FileType = FileTypeFromMode(record.Mode);
                    break;
            }
            if (record.inode > MBFileRecord.maxinode)
            {
                MBFileRecord.maxinode = record.inode;
            }
            return record;
        }

        private static MbdbFileType FileTypeFromMode(ushort mode)
        {
            switch (mode & 0xF000)
            {
                case 0x8000:
                    return MbdbFileType.File;
                case 0xA000:
                    return MbdbFileType.Symlink;
                default:
                    return MbdbFileType.Folder;
            }
        }

        private static bool IsSearchCondition(MBFileRecord record, BackupSearchRole[] conditions)
        {
            if (conditions == null)
            {
                return true;
            }
            foreach (BackupSearchRole condition in conditions)
            {
                if ((record.FileType & condition.SearchType) == record.FileType
                    && (string.IsNullOrEmpty(condition.Domain) || IsMatch(record.Domain ?? string.Empty, condition.Domain, condition.DomainMatchType))
                    && (string.IsNullOrEmpty(condition.RelativePath) || IsMatch(record.Path ?? string.Empty, condition.RelativePath, condition.PathMatchType))
                    && HasExtension(record.Path, condition.Extensions))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsMatch(string value, string pattern, BackupPathMatchType matchType)
        {
            switch (matchType)
            {
                case BackupPathMatchType.StartFuzzy:
                    return value.StartsWith(pattern);
                case BackupPathMatchType.EndFuzzy:
                    return value.EndsWith(pattern);
                case BackupPathMatchType.Fuzzy:
                    return value.Contains(pattern);
                default:
                    return value == pattern;
            }
        }

        private static bool HasExtension(string path, string[] extensions)
        {
            if (extensions == null || extensions.Length == 0)
            {
                return true;
            }
            foreach (string extension in extensions)
            {
                if (path != null && path.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
