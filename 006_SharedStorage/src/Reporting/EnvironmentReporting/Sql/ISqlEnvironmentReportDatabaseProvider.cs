using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
	/// <summary>
	/// SQL text for the environment report table.
	/// </summary>
	public interface ISqlEnvironmentReportDatabaseProvider
	{
		DbTable EnvironmentTable { get; }
		string GetAllEnvironmentsSql();
		string UpdateEnvironmentSql();
		string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters);
		string DeleteAllEnvironmentsSql();
	}
}
