/*
 * Defines the report's two tables by column name and type. Each table name is a caller-supplied
 * prefix joined to a fixed suffix. The columns line up with the ReportCategory and
 * ReportCategoryGroup properties, although the group table stores KeyHash and Key as GroupKeyHash
 * and GroupKey.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
	public static class CategoryReportTables
	{
		/// <summary>
		/// Timestamp and Other are stored as strings here, although the row classes hold a
		/// RandomSequence and a dictionary.
		/// </summary>
		private static readonly DbColumn[] CategoryTableColumns = new[]
		{
			DbColumn.Create<int>("CategoryId"),
			DbColumn.Create<string>("Name"),
			DbColumn.Create<DateTime>("UpdatedUtcTime"),
			DbColumn.Create<string>("Timestamp"),
			DbColumn.Create<string>("Other")
		};

		private static readonly DbColumn[] CategoryGroupTableColumns = new[]
		{
			DbColumn.Create<string>("CategoryGroupId"),
			DbColumn.Create<byte>("ReportGroupType"),
			DbColumn.Create<string>("GroupKeyHash"),
			DbColumn.Create<string>("SchemaName"),
			DbColumn.Create<string>("GroupKey"),
			DbColumn.Create<int>("CategoryId"),
			DbColumn.Create<DateTime>("UpdatedUtcTime"),
			DbColumn.Create<string>("Timestamp"),
			DbColumn.Create<string>("Other")
		};

		/// <summary>
		/// Example: prefix "Rpt_" gives table "Rpt_Category".
		/// </summary>
		public static DbTable CategoryTable(string tablePrefix) =>
			DbTable.Create(tablePrefix + "Category", CategoryTableColumns);

		public static DbTable CategoryGroupTable(string tablePrefix) =>
			DbTable.Create(tablePrefix + "CategoryGroup", CategoryGroupTableColumns);
	}
}
