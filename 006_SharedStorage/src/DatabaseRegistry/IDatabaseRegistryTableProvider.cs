/*
 * Supplies SQL text for creating, checking, reading, updating and deleting database registry table
 * rows.
 */
namespace Shared.Storage.DatabaseRegistry
{
    public interface IDatabaseRegistryTableProvider
    {
        string CreateScript();

        string TableExistsSql();

        string CreateSql();

        string UpdateSql();

        string GetByKeySql();

        string DeleteSql();

        string GetByKeyStartSql();
    }
}
