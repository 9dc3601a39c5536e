/*
 * Supplies SQL for an entity-change-by-entity-id index table: reading entries for ids, writing one
 * entry, and the creation script.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
    {
        string GetEntriesSql(string tableName, IEnumerable<string> entityIdParameters);

        string CreateOrUpdateEntitySql(string tableName);

        string CreateIndexTableSqlScript();
    }
}
