using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
    /// <summary>
    /// The team report table, whose name carries the prefix given at construction.
    /// </summary>
    public class SqlTeamReportDatabaseProvider
    {
        public DbTable TeamTable { get; }

        public SqlTeamReportDatabaseProvider(string tablePrefix)
        {
            TeamTable = DbTable.Create(tablePrefix + "Team",
                DbColumn.Create<int>("TeamId"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Members"));
        }
    }
}
