using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace ZALRELIN.Common.Data
{
    /// <summary>
    /// A SQLite database file over System.Data.SQLite.
    /// </summary>
    public class SqliteHelper : IDisposable
    {
        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        private readonly string connectionString;
        private SQLiteConnection connection;

        public SqliteHelper(string fileName, SQLiteDateFormats DateFormats = SQLiteDateFormats.ISO8601)
        {
            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.DataSource = fileName;
            builder.DateTimeFormat = DateFormats;
            this.connectionString = builder.ConnectionString;
        }

        /// <summary>
        /// Tells whether a file is an encrypted database: true when the file has content that does not
        /// start with the plain SQLite header. <paramref name="isSqlite"/> is true when it is a plain SQLite file.
        /// </summary>
        public static bool IsEncryptedDB(string fileName, out bool isSqlite)
        {
            isSqlite = false;
            byte[] header = new byte[SqliteHeader.Length];
            int read = 0;
            try
            {
                using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    int count;
                    while (read < header.Length && (count = stream.Read(header, read, header.Length - read)) > 0)
                    {
                        read += count;
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("IsEncryptedDB cannot read " + fileName + ": ", ex);
                return false;
            }
            if (read == 0)
            {
                return false;
            }
            isSqlite = read == header.Length && header.AsSpan().SequenceEqual(SqliteHeader);
            return !isSqlite;
        }

        /// <summary>
        /// Opens the database (creating the file when it does not exist) and reads its schema,
        /// so that a file that is not a readable database throws here.
        /// </summary>
        public void Open()
        {
            if (this.connection == null)
            {
                this.connection = new SQLiteConnection(this.connectionString);
            }
            if (this.connection.State != ConnectionState.Open)
            {
                this.connection.Open();
            }
            using (SQLiteCommand command = this.connection.CreateCommand())
            {
                command.CommandText = "SELECT count(*) FROM sqlite_master";
                command.ExecuteScalar();
            }
        }

        public void Close()
        {
            if (this.connection != null)
            {
                this.connection.Close();
            }
        }

        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
                this.connection = null;
            }
        }
    }
}
