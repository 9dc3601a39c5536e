/*
 * Supplies the user table and the SQL text that a SQL-backed user report store runs.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public interface ISqlUserReportDatabaseProvider
    {
        DbTable UserTable { get; }
        string GetAllUsersSql();
        string UpdateUserSql();
        /// <summary>
        /// Receives one parameter name for each user to delete.
        /// </summary>
        string DeleteUsersSql(IEnumerable<string> userIdParameters);
        string DeleteAllUsersSql();
    }
}
