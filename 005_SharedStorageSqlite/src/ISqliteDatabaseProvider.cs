/*
 * Declares the SQLite-specific operations the storage code needs: mapping between connection
 * strings and file paths, creating a database file, creating and opening connections with a
 * password, and classifying exceptions.
 */
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Sqlite
{
	public interface ISqliteDatabaseProvider
	{
		string GetDatabasePath(string connectionString);
		SqlConnectionInfo GetConnectionInfoWithNewPath(SqlConnectionInfo connectionInfo, string newPath);
		void CreateDatabase(string databasePath);
		DbConnection CreateConnection(string connectionString);
		Task<DbConnection> OpenAsync(DbConnection connection, string password, CancellationToken cancellationToken);
		SqlDatabaseExceptionType? GetExceptionType(System.Exception ex);
	}
}
