/*
 * Supplies SQL for an entity reference count index table: reading and deleting entries for given
 * ids, creating and updating entries, and its creation script.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
    {
        string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);

        string CreateEntitySql(string tableName);

        string UpdateEntitySql(string tableName);

        string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);

        string CreateIndexTableSqlScript();
    }
}
