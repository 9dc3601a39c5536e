/*
 * Builds SqliteDatabaseUpdateProvider instances for a given connection info, passing in the shared
 * temp-file handler and SQLite providers.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Sqlite.DatabaseInitialization
{
	public class SqliteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
	{
		private readonly TempFileHandler _tempFileHandler;
		private readonly ISqliteDatabaseProvider _provider;
		private readonly SqliteSqlDatabaseProvider _sqlDatabaseProvider;

		public SqliteDatabaseUpdateProviderFactory(
			TempFileHandler tempFileHandler, 
			ISqliteDatabaseProvider provider,
			SqliteSqlDatabaseProvider sqlDatabaseProvider)
		{
			_tempFileHandler = tempFileHandler;
			_provider = provider;
			_sqlDatabaseProvider = sqlDatabaseProvider;
		}

		public virtual IDatabaseUpdaterProvider Create(SqlConnectionInfo connectionInfo)
		{
			// Passes itself in so that each provider can create another provider over its
			// temporary backup copy.
			return new SqliteDatabaseUpdateProvider(this, _tempFileHandler, _provider, _sqlDatabaseProvider, connectionInfo);
		}
	}
}
