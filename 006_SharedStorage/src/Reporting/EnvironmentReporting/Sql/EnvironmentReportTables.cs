using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
	public static class EnvironmentReportTables
	{
		/// <summary>
		/// The table name is the prefix followed by "Environment", so each prefix gets its own
		/// table. UpdatedUtcTime is the only column that is not a string.
		/// </summary>
		public static DbTable EnvironmentTable(string tablePrefix) =>
			DbTable.Create(tablePrefix + "Environment",
				DbColumn.Create<string>("EnvironmentId"),
				DbColumn.Create<string>("DeviceDisplayName"),
				DbColumn.Create<string>("DeviceName"),
				DbColumn.Create<string>("DeviceSystemName"),
				DbColumn.Create<string>("DeviceAddress"),
				DbColumn.Create<string>("OperatingSystem"),
				DbColumn.Create<string>("DotNet"),
				DbColumn.Create<string>("Application"),
				DbColumn.Create<DateTime>("UpdatedUtcTime"),
				DbColumn.Create<string>("Timestamp"),
				DbColumn.Create<string>("Other"));
	}
}
