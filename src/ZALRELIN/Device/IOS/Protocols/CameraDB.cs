using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.Protocols
{
    /// <summary>
    /// Reads the camera roll's assets from a local copy of the device's PhotoData/Photos.sqlite.
    /// </summary>
    internal class CameraDB : IDisposable
    {
        private static readonly DateTime ReferenceDate = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Dictionary<long, Guid> assetUuids = new Dictionary<long, Guid>();

        private SQLiteConnection connection;
        private string assetTable;

        public CameraDB(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    SQLiteConnection db = new SQLiteConnection("Data Source=" + fileName + ";Pooling=False;Read Only=True");
                    db.Open();
                    this.connection = db;
                    if (GetColumns(db, "ZASSET").Count > 0)
                    {
                        this.assetTable = "ZASSET";
                    }
                    else if (GetColumns(db, "ZGENERICASSET").Count > 0)
                    {
                        this.assetTable = "ZGENERICASSET";
                    }
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("Open Photos.sqlite failed: ", ex);
                    this.Dispose();
                }
            }
        }

        /// <summary>
        /// The asset's UUID (Photos.sqlite ZUUID) for an asset key read by QueryCameraPhotos.
        /// </summary>
        public static Guid GuidFrom(long uid)
        {
            lock (assetUuids)
            {
                Guid guid;
                if (assetUuids.TryGetValue(uid, out guid))
                {
                    return guid;
                }
            }
            byte[] bytes = new byte[16];
            BitConverter.GetBytes(uid).CopyTo(bytes, 8);
            return new Guid(bytes);
        }

        public bool Exists
        {
            get { return this.connection != null && this.assetTable != null; }
        }

        /// <summary>
        /// The store UUID in Z_METADATA; it changes when the photo library database is rebuilt.
        /// </summary>
        public string GetRebuildUuid()
        {
            if (this.connection == null || GetColumns(this.connection, "Z_METADATA").Count == 0)
            {
                return string.Empty;
            }
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = "SELECT Z_UUID FROM Z_METADATA LIMIT 1";
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? string.Empty : Convert.ToString(value);
            }
        }

        public IEnumerable<PhotoInfo> QueryCameraPhotos()
        {
            if (!this.Exists)
            {
                return null;
            }

            HashSet<string> assetColumns = GetColumns(this.connection, this.assetTable);
            HashSet<string> attrColumns = GetColumns(this.connection, "ZADDITIONALASSETATTRIBUTES");
            bool joinAttributes = attrColumns.Contains("ZASSET");
            List<string> select = new List<string>();
            foreach (string column in new[] { "Z_PK", "ZUUID", "ZDIRECTORY", "ZFILENAME", "ZKIND", "ZTRASHEDSTATE", "ZCLOUDASSETGUID", "ZLOCATIONDATA" })
            {
                select.Add((assetColumns.Contains(column) ? "a." + column : "NULL") + " AS " + column);
            }
            // the dates are declared TIMESTAMP but hold seconds since 2001: read them as numbers
            foreach (string column in new[] { "ZDATECREATED", "ZADDEDDATE", "ZMODIFICATIONDATE" })
            {
                select.Add((assetColumns.Contains(column) ? "CAST(a." + column + " AS REAL)" : "NULL") + " AS " + column);
            }
            foreach (string column in new[] { "ZORIGINALFILENAME", "ZORIGINALFILESIZE", "ZTIMEZONENAME", "ZTIMEZONEOFFSET",
                "ZCREATORBUNDLEID", "ZPUBLICGLOBALUUID" })
            {
                select.Add((joinAttributes && attrColumns.Contains(column) ? "b." + column : "NULL") + " AS " + column);
            }

            List<PhotoInfo> photos = new List<PhotoInfo>();
            lock (assetUuids)
            {
                // the keys are this database's row numbers: drop those of a database read before
                assetUuids.Clear();
            }
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = "SELECT " + string.Join(", ", select) + " FROM " + this.assetTable + " a"
                    + (joinAttributes ? " LEFT JOIN ZADDITIONALASSETATTRIBUTES b ON b.ZASSET = a.Z_PK" : string.Empty)
                    + " WHERE a.ZFILENAME IS NOT NULL";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PhotoInfo photo = new PhotoInfo();
                        photo.uid = GetLong(reader, "Z_PK");
                        photo.directory = GetString(reader, "ZDIRECTORY");
                        photo.filename = GetString(reader, "ZFILENAME");
                        photo.assetype = (int)GetLong(reader, "ZKIND");
                        photo.trashed = (int)GetLong(reader, "ZTRASHEDSTATE");
                        photo.createdtime = GetDouble(reader, "ZDATECREATED");
                        photo.addedtime = GetDouble(reader, "ZADDEDDATE");
                        double modified = GetDouble(reader, "ZMODIFICATIONDATE");
                        photo.TimeCreated = ReferenceDate.AddSeconds(photo.createdtime);
                        photo.TimeAdded = ReferenceDate.AddSeconds(photo.addedtime);
                        photo.TimeModified = ReferenceDate.AddSeconds(modified > 0 ? modified : photo.createdtime);
                        photo.TimeAccess = photo.TimeModified;
                        photo.cloudassetguid = GetString(reader, "ZCLOUDASSETGUID");
                        photo.locationdata = reader["ZLOCATIONDATA"] as byte[];
                        photo.originfilename = GetString(reader, "ZORIGINALFILENAME");
                        photo.filesize = GetLong(reader, "ZORIGINALFILESIZE");
                        photo.timezonename = GetString(reader, "ZTIMEZONENAME");
                        photo.timezoneoffset = (int)GetLong(reader, "ZTIMEZONEOFFSET");
                        photo.creatorbundleid = GetString(reader, "ZCREATORBUNDLEID");
                        photo.globaluid = GetString(reader, "ZPUBLICGLOBALUUID");

                        Guid uuid;
                        if (Guid.TryParse(GetString(reader, "ZUUID"), out uuid))
                        {
                            lock (assetUuids)
                            {
                                assetUuids[photo.uid] = uuid;
                            }
                        }
                        photos.Add(photo);
                    }
                }
            }
            return photos;
        }

        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Close();
                this.connection.Dispose();
                this.connection = null;
            }
        }

        private static HashSet<string> GetColumns(SQLiteConnection db, string table)
        {
            HashSet<string> columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (SQLiteCommand command = db.CreateCommand())
            {
                command.CommandText = "PRAGMA table_info(" + table + ")";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        columns.Add(Convert.ToString(reader["name"]));
                    }
                }
            }
            return columns;
        }

        private static string GetString(SQLiteDataReader reader, string column)
        {
            object value = reader[column];
            return value == null || value is DBNull ? null : Convert.ToString(value);
        }

        private static long GetLong(SQLiteDataReader reader, string column)
        {
            object value = reader[column];
            return value == null || value is DBNull ? 0 : Convert.ToInt64(value);
        }

        private static double GetDouble(SQLiteDataReader reader, string column)
        {
            object value = reader[column];
            return value == null || value is DBNull ? 0 : Convert.ToDouble(value);
        }

        /// <summary>
        /// One camera-roll asset.
        /// </summary>
        public class PhotoInfo
        {
            public long filesize;
            public DateTime TimeCreated;
            public DateTime TimeAccess;
            public DateTime TimeModified;
            public DateTime TimeAdded;
            public int assetype;
            public long uid;
            public string originfilename;
            /// <summary>Seconds since 2001-01-01 (the NSDate reference date).</summary>
            public double addedtime;
            /// <summary>Seconds since 2001-01-01 (the NSDate reference date).</summary>
            public double createdtime;
            public int trashed;
            public byte[] locationdata;
            public string globaluid;
            public string timezonename;
            public string cloudassetguid;
            public int timezoneoffset;
            public string creatorbundleid;
            public string directory;
            public string filename;
        }
    }
}
