/*
 * Builds an IDatabaseUpdaterProvider for the database described by a SqlConnectionInfo.
 */
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public interface ISqlDatabaseUpdaterProviderFactory
    {
        IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo);
    }
}
