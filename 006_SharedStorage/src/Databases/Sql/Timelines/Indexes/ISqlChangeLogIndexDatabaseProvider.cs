/*
 * Describes index tables for each change log key and index name. It gives their table name, a
 * rows-exist check, a list of all index tables and a drop statement, along with the connection
 * info.
 */
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogIndexDatabaseProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }
        string GetChangeLogIndexTableName(string changeLogKey, string indexName);

        string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName);

        string GetChangeLogIndexTablesSql();

        string DeleteTableSql(string tableName);
    }
}
