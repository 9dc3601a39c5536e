/*
 * Supplies SQL for an index by entity type and id: reading entities or matching ids, creating and
 * updating entries, and the creation script.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
    {
        string GetEntitiesSql(string tableName);

        string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters);

        string CreateEntitySql(string tableName);

        string UpdateEntitySql(string tableName);

        string CreateIndexTableSqlScript();
    }
}
