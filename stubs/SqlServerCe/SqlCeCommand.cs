// Stand-in for System.Data.SqlServerCe.SqlCeCommand (SQL Server Compact 4). Runs the command on the
// SQLite file behind its SqlCeConnection. The parts of the SQL Server Compact dialect that SQLite
// lacks are rewritten before the command runs: "SELECT TOP (n) ..." becomes "SELECT ... LIMIT n",
// and INFORMATION_SCHEMA.TABLES lists the file's tables. Parameters are named as in SQL Server
// Compact (@name, or the name without '@').
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s*(?:\(\s*(\d+)\s*\)|(\d+))\s*", RegexOptions.IgnoreCase);
        private static readonly Regex InformationSchemaTables = new Regex(@"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase);
        private const string Tables = "(SELECT name COLLATE NOCASE AS TABLE_NAME, 'TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table')";

        private readonly SqliteCommand _inner = new SqliteCommand();
        private SqlCeConnection _connection;
        private DbTransaction _transaction;
        private string _commandText;

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
        }

        public override string CommandText
        {
            get { return _commandText ?? string.Empty; }
            set { _commandText = value; }
        }

        public override int CommandTimeout { get; set; }

        public override CommandType CommandType
        {
            get { return CommandType.Text; }
            set
            {
                // SQL Server Compact also accepts TableDirect; this stub throws for anything but
                // Text.
                if (value != CommandType.Text)
                    throw new NotSupportedException("Only text commands are supported.");
            }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _inner.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = value; }
        }

        public override void Cancel()
        {
            _inner.Cancel();
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Bind().ExecuteNonQuery();
        }

        /// <summary>
        /// The first column of the first row, typed as the reader types it; null without rows.
        /// </summary>
        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Bind().ExecuteReader(behavior));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }

        private SqliteCommand Bind()
        {
            if (_connection == null)
                throw new InvalidOperationException("The command has no connection.");
            _inner.Connection = _connection.Inner;
            _inner.Transaction = (SqliteTransaction)_transaction;
            _inner.CommandTimeout = CommandTimeout;
            _inner.CommandText = Translate(CommandText);
            return _inner;
        }

        internal static string Translate(string sql)
        {
            var top = Top.Match(sql);
            if (top.Success)
            {
                string count = top.Groups[2].Success ? top.Groups[2].Value : top.Groups[3].Value;
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + count;
            }
            return InformationSchemaTables.Replace(sql, Tables);
        }
    }
}
