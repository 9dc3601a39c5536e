/*
 * Builds a batched delete that removes a report's rows whose key is among at most 1000 key rows
 * selected for that @ReportId.
 */
namespace Shared.Storage.Sqlite.Reporting
{
    public static class SqliteReportDatabaseProviderHelper
    {
        public static string CollectTableGarbageSql(string tableName, string keyColumnName)
        {
            return @"delete from " + tableName + @" where ReportId = @ReportId and " + keyColumnName +
                   @" in (select " + keyColumnName + @" from " + tableName + @" where ReportId = @ReportId limit 1000)";
        }
    }
}
