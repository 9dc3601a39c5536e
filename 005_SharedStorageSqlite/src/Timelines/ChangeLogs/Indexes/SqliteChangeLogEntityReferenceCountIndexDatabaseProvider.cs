/*
 * Supplies SQLite statements that read, insert, update and delete per-entity reference counts in a
 * change-log index table named by the caller. Reads and deletes work on many entities at once,
 * while inserts and updates handle one row each.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes
{
    public class SqliteChangeLogEntityReferenceCountIndexDatabaseProvider :
        ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
    {
        public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            // Each name gets an '@', so ["e0", "e1"] yields 'EntityId in (@e0,@e1)', and the
            // caller binds each one. A null list throws in Select.
            return $"select EntityId, ReferenceCount from {tableName} where EntityId in (" +
                   string.Join(@",", entityIdParameters.Select(p => "@" + p)) + ")";
        }

        public string CreateEntitySql(string tableName)
        {
            return $"insert into {tableName}(EntityId, ReferenceCount) values(@EntityId, @ReferenceCount)";
        }

        public string UpdateEntitySql(string tableName)
        {
            return $"update {tableName} set ReferenceCount = @ReferenceCount where EntityId = @EntityId";
        }

        public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            return $"delete from {tableName} where EntityId in (" +
                   string.Join(@",", entityIdParameters.Select(p => "@" + p)) + ")";
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityReferenceCountIndexTable;
        }
    }
}
