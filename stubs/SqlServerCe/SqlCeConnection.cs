// Stand-in for System.Data.SqlServerCe.SqlCeConnection (SQL Server Compact 4). The ".sdf" file is a
// SQLite file here; its password is the SQLite3 Multiple Ciphers key, set the same way as 005's
// keyed open (PRAGMA key, then PRAGMA cipher_compatibility = 3). The connection string keeps the
// SQL Server Compact form: Data Source, Password, Mode ("Read Only" opens the file read-only).
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private string _connectionString;
        private SqliteConnection _connection;

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            _connectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _connectionString ?? string.Empty; }
            set { _connectionString = value; }
        }

        public override string Database
        {
            get { return string.Empty; }
        }

        public override string DataSource
        {
            get { return GetSetting(ConnectionString, "Data Source"); }
        }

        public override string ServerVersion
        {
            get { return "4.0"; }
        }

        public override ConnectionState State
        {
            get { return _connection != null ? _connection.State : ConnectionState.Closed; }
        }

        internal SqliteConnection Inner
        {
            get
            {
                if (State != ConnectionState.Open)
                    throw new InvalidOperationException("The connection is not open.");
                return _connection;
            }
        }

        public override void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection is already open.");

            var mode = string.Equals(GetSetting(ConnectionString, "Mode"), "Read Only", StringComparison.OrdinalIgnoreCase)
                ? SqliteOpenMode.ReadOnly
                : SqliteOpenMode.ReadWrite;
            _connection = OpenFile(ConnectionString, mode);
        }

        public override void Close()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("SQL Server Compact has one database a file.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return Inner.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Opens the file named by Data Source. A missing file is an error unless the mode creates
        /// it; a wrong or missing password fails here, as SQL Server Compact checks it on open.
        /// </summary>
        internal static SqliteConnection OpenFile(string connectionString, SqliteOpenMode mode)
        {
            string path = GetSetting(connectionString, "Data Source");
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("The connection string has no Data Source.");
            if (mode != SqliteOpenMode.ReadWriteCreate && !File.Exists(path))
                throw new FileNotFoundException("The database file cannot be found: " + path, path);

            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = mode,
                Pooling = false
            }.ToString());
            try
            {
                connection.Open();
                string password = GetSetting(connectionString, "Password");
                if (!string.IsNullOrEmpty(password))
                {
                    Execute(connection, "PRAGMA key = '" + password.Replace("'", "''") + "'");
                    Execute(connection, "PRAGMA cipher_compatibility = 3");
                }
                // Setting a key reads nothing; this read fails now on a wrong key.
                Execute(connection, "select 1 from sqlite_master limit 0");
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        internal static string GetSetting(string connectionString, string key)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString ?? string.Empty };
            return builder.TryGetValue(key, out object value) ? Convert.ToString(value) : null;
        }

        private static void Execute(SqliteConnection connection, string sql)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }
    }
}
