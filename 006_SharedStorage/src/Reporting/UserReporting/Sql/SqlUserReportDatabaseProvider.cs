using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    /// <summary>
    /// SQL text for the user report table, whose name carries the prefix given at construction.
    /// </summary>
    public class SqlUserReportDatabaseProvider : ISqlUserReportDatabaseProvider
    {
        public DbTable UserTable { get; }

        public SqlUserReportDatabaseProvider(string tablePrefix)
        {
            // The column order matches the select in GetAllUsersSql.
            UserTable = DbTable.Create(tablePrefix + "User",
                DbColumn.Create<int>("UserId"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Username"),
                DbColumn.Create<string>("DisplayName"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<DateTime>("UpdatedUtcTime"),
                DbColumn.Create<string>("Timestamp"),
                DbColumn.Create<string>("Other"));
        }

        public string GetAllUsersSql()
        {
            // Key is bracket-quoted because it is an SQL keyword.
            return $"select UserId, [Key], Username, DisplayName, Name, UpdatedUtcTime, Timestamp, Other from {UserTable.Name}";
        }

        public string UpdateUserSql()
        {
            // Rows match on UserId only; the stored Timestamp is overwritten, not compared.
            return $"update {UserTable.Name} set [Key] = @Key, Username = @Username, DisplayName = @DisplayName, Name = @Name, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where UserId = @UserId";
        }

        public string DeleteUsersSql(IEnumerable<string> userIdParameters)
        {
            // Needs at least one parameter name, given without "@"; an empty list yields "in ()".
            return $"delete from {UserTable.Name} where UserId in ({string.Join(", ", userIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteAllUsersSql()
        {
            return $"delete from {UserTable.Name}";
        }
    }
}
