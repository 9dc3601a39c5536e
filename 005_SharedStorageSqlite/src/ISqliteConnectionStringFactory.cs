/*
 * Builds a SQLite connection string from a path, password and create flag.
 */
namespace Shared.Storage.Sqlite
{
	public interface ISqliteConnectionStringFactory
	{
		string CreateConnectionString(string databasePath, string password = "", bool createIfNotExists = false);
	}
}
