// Stand-in for System.Data.SqlServerCe.SqlCeEngine (SQL Server Compact 4): creates and verifies the
// ".sdf" file, which is a SQLite file here, keyed with its password as SqlCeConnection opens it.
using Microsoft.Data.Sqlite;
using System.IO;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            LocalConnectionString = connectionString;
        }

        public string LocalConnectionString { get; set; }

        /// <summary>
        /// Creates an empty database file, encrypted with the password when one is given. An
        /// existing file is an error.
        /// </summary>
        public void CreateDatabase()
        {
            string path = SqlCeConnection.GetSetting(LocalConnectionString, "Data Source");
            if (File.Exists(path))
                throw new IOException("The database file already exists: " + path);

            using (var connection = SqlCeConnection.OpenFile(LocalConnectionString, SqliteOpenMode.ReadWriteCreate))
            using (var command = connection.CreateCommand())
            {
                // Writes the first page, so the file exists and carries its key from now on.
                command.CommandText = "VACUUM";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when the file's pages check out; a wrong password fails as it does on open.
        /// </summary>
        public bool Verify()
        {
            using (var connection = SqlCeConnection.OpenFile(LocalConnectionString, SqliteOpenMode.ReadOnly))
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA integrity_check";
                return string.Equals(Convert.ToString(command.ExecuteScalar()), "ok", StringComparison.OrdinalIgnoreCase);
            }
        }

        public void Dispose()
        {
        }
    }
}
