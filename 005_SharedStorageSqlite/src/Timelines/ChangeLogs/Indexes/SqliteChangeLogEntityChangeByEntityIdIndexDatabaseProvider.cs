/*
 * Supplies the SQLite text for the entity-change-by-entity-id index: a lookup over a list of
 * entity ids, an upsert of one entry, and the script that creates the index table.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes
{
	public class SqliteChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
	{
		#region Implementation of ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider

		public string GetEntriesSql(string tableName, IEnumerable<string> entityIdParameters)
		{
			// The parameter names are joined with commas exactly as passed, and no @ prefix is
			// added here.
			return $@"select EntityId, CurrentChangeSequence, CurrentChangeType from {tableName} where EntityId in ({string.Join(",", entityIdParameters)}) ";
		}

		public string CreateOrUpdateEntitySql(string tableName)
		{
			return $@"insert or replace into {tableName}(EntityId, CurrentChangeSequence, CurrentChangeType) values(@EntityId, @CurrentChangeSequence, @CurrentChangeType)";
		}

		public string CreateIndexTableSqlScript()
		{
			return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
		}

		#endregion
	}
}
