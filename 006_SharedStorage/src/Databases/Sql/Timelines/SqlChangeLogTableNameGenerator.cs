/*
 * Builds per-change-log SQL table names from the prefix, a two-letter kind code and the change log
 * key, joined by underscores.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public static class SqlChangeLogTableNameGenerator
    {
        public static readonly string TableNamePrefix = "Cl_";

        public static string GetChangeLogChangeTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Ch", changeLogKey);
        }

        public static string GetChangeLogContentTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Co", changeLogKey);
        }

        public static string GetEntitySourceMapTableName(string changeLogKey)
        {
            return GetChangeLogTableName("Sm", changeLogKey);
        }

        private static string GetChangeLogTableName(string tableName, string changeLogKey)
        {
            // For key "Orders", the change table is Cl_Ch_Orders; the key is inserted as given,
            // with no escaping.
            return $"{TableNamePrefix}{tableName}_{changeLogKey}";
        }
    }
}
