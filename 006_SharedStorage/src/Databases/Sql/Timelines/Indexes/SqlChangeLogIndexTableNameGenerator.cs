/*
 * Builds an index table name as "Cli_", then the index name, an underscore and the change log key.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public static class SqlChangeLogIndexTableNameGenerator
    {
        public static readonly string TableNamePrefix = "Cli_";

        public static string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            return TableNamePrefix + indexName + "_" + changeLogKey;
        }
    }
}
