/*
 * Maps connection info to an ISqlDatabase, classifies exceptions, and supplies server info SQL.
 */
using System;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(SqlConnectionInfo connectionInfo);

        SqlDatabaseExceptionType? GetExceptionType(Exception ex);

        string GetServerInfoSql();
    }
}
