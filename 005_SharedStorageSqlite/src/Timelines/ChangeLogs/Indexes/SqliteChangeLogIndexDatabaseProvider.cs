/*
 * Points change-log index work at the core SQLite database, whose connection info is resolved once
 * from app settings in the constructor. It builds statements to probe, list and drop index tables.
 * Both naming and listing rely on SqlChangeLogIndexTableNameGenerator.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes
{
    public class SqliteChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
    {
        public SqlConnectionInfo ConnectionInfo { get; }

        public SqliteChangeLogIndexDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqliteConnectionStringFactory connectionStringFactory)
        {
            ConnectionInfo = appSettingsSnapshot.GetSqliteConnectionString(connectionStringFactory, DatabaseTypes.Core, "ManicTimeCore.db");
        }

        public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName);
        }

        public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName)
        {
            // Yields one row if the table has any row and none otherwise, without counting the
            // whole table.
            return $"select 1 from {GetChangeLogIndexTableName(changeLogKey, indexName)} limit 1";
        }

        public string GetChangeLogIndexTablesSql()
        {
            return
                $"select name from sqlite_master where type='table' AND name like '{SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "\\_")}%' escape '\\'";
        }

        public string DeleteTableSql(string tableName)
        {
            // 'if exists' turns a missing table into a no-op instead of an error.
            return @"drop table if exists " + tableName;
        }
    }
}
