/*
 * Builds SQL text for the environment report table, whose name comes from the prefix given at
 * construction; the statements use named parameters that callers must bind.
 */
using System.Collections.Generic;

using System.Linq;
using Shared.Storage.Databases;


namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
	public class SqlEnvironmentReportDatabaseProvider : ISqlEnvironmentReportDatabaseProvider
	{
		public DbTable EnvironmentTable { get; }

		public SqlEnvironmentReportDatabaseProvider(string tablePrefix)
		{
			EnvironmentTable = EnvironmentReportTables.EnvironmentTable(tablePrefix);
		}

		public string GetAllEnvironmentsSql()
		{
			return
				$@"select EnvironmentId, DeviceDisplayName, DeviceName, DeviceSystemName, DeviceAddress, OperatingSystem, DotNet, Application, UpdatedUtcTime, Timestamp, Other from {EnvironmentTable.Name} ";
		}

		public string UpdateEnvironmentSql()
		{
			// Updates every column except EnvironmentId and matches the row by @EnvironmentId.
			return
				$@"update {EnvironmentTable.Name} set DeviceDisplayName = @DeviceDisplayName, DeviceName = @DeviceName, DeviceSystemName = @DeviceSystemName, DeviceAddress = @DeviceAddress, OperatingSystem = @OperatingSystem, DotNet = @DotNet, Application = @Application, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where EnvironmentId = @EnvironmentId";
		}

		public string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters)
		{
			// Each given name becomes an @-prefixed parameter in the IN list, e.g. p0 and p1 give
			// "in (@p0, @p1)"; an empty sequence yields "in ()".
			return $"delete from {EnvironmentTable.Name} where EnvironmentId in ({string.Join(", ", environmentIdParameters.Select(p => "@" + p))})";
		}

		public string DeleteAllEnvironmentsSql()
		{
			return $"delete from {EnvironmentTable.Name}";
		}
	}
}
