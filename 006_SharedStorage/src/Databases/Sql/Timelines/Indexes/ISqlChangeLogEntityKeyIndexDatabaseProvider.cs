/*
 * Supplies SQL for an entity key index table: reading, creating, deleting one or all entities, and
 * the creation script.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityKeyIndexDatabaseProvider
    {
        string GetSql(string tableName);

        string CreateEntitySql(string tableName);

        string DeleteEntitySql(string tableName);

        string DeleteEntitiesSql(string tableName);

        string CreateIndexTableSqlScript();
    }
}
