using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
	/// <summary>
	/// The category report tables, whose names carry the prefix given at construction.
	/// </summary>
	public class SqlCategoryReportDatabaseProvider
	{
		public DbTable CategoryTable { get; }
		public DbTable CategoryGroupTable { get; }

		public SqlCategoryReportDatabaseProvider(string tablePrefix)
		{
			CategoryTable = CategoryReportTables.CategoryTable(tablePrefix);
			CategoryGroupTable = CategoryReportTables.CategoryGroupTable(tablePrefix);
		}
	}
}
