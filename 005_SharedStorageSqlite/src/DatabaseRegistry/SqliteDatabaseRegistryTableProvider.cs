/*
 * Supplies the SQLite text of the registry table statements: the creation script, an existence
 * check against sqlite_master, and parameterised insert, update, delete and lookup queries.
 */
using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.Sqlite.DatabaseRegistry
{
	public class SqliteDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
	{
		public string CreateScript()
		{
			return DatabaseRegistryScripts.CreateDatabaseRegistry;
		}

		public string TableExistsSql()
		{
			return @"select 1 from sqlite_master where type='table' AND name='Registry'";
		}

		public string CreateSql()
		{
			return "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) " +
			       "values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
		}

		public string UpdateSql()
		{
			// Update and delete must also match the caller's current timestamp, so they change
			// zero rows if the row has changed since it was read.
			return "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime " +
			       "where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
		}

		public string DeleteSql()
		{
			return "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
		}

		public string GetByKeySql()
		{
			return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
		}

		public string GetByKeyStartSql()
		{
			// The key is matched with LIKE, so the caller puts any wildcard into the pattern.
			return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
		}
	}
}
