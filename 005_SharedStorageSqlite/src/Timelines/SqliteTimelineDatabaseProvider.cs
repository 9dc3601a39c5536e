/*
 * Produces the SQLite SQL text for timeline change logs and exposes the connection info of the
 * core database file. Each change-log key maps to a change table and a content table, and each
 * public key maps to an entity source map table; the names come from
 * SqlChangeLogTableNameGenerator. The methods splice these names and the parameter names supplied
 * by callers into the SQL, while the values travel as @-parameters. The DbTable methods pair a
 * table name with a fixed column list.
 */
using Finkit.ManicTime.Shared.AppSettings;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sqlite.Timelines.ChangeLogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Shared.Storage.Sqlite.Timelines
{
	public class SqliteTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
	{
		/// <summary>
		/// The column order here defines the DbTable returned by EntitySourceMapTable, and the
		/// array is static and shared by every call.
		/// </summary>
		private static readonly DbColumn[] EntitySourceMapTableColumns = new[]
		{
			DbColumn.Create<int>("EntityTypeId"),
			DbColumn.Create<string>("EntitySourceId"),
			DbColumn.Create<int>("EntityId"),
			DbColumn.Create<int>("CurrentChangeSequence"),
		};

		private static readonly DbColumn[] ContentTableColumns = new[]
		{
			DbColumn.Create<int>("ContentId"),
			DbColumn.Create<byte[]>("Content")
		};

		public SqlConnectionInfo ConnectionInfo { get; }

		public SqliteTimelineDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqliteConnectionStringFactory connectionStringFactory)
		{
			var dataSource = "ManicTimeCore.db";
			// The data source is a fixed file name. The connection string itself is built by
			// GetSqliteConnectionString from the app settings snapshot and the factory.
			ConnectionInfo = appSettingsSnapshot.GetSqliteConnectionString(connectionStringFactory, DatabaseTypes.Core, dataSource);
		}

		public string GetChangeLogTablesSql()
		{
			// Lists the tables whose names start with the change-log prefix. Underscores in the
			// prefix are escaped because LIKE treats _ as any single character, so a prefix A_B
			// becomes A\_B% with \ as the escape character.
			return $@"select name from sqlite_master where type='table' AND name like '{SqlChangeLogTableNameGenerator.TableNamePrefix.Replace("_", "\\_")}%' escape '\'";
		}

		public string GetChangeRowsSql(string changeLogKey)
		{
			// between is inclusive, so rows at both @FromLastSequence and @ToLastSequence are
			// returned.
			return $@"select LastSequence, ContentId from {GetChangeLogChangeTableName(changeLogKey)} where LastSequence between @FromLastSequence and @ToLastSequence";
		}

		public string GetContentSql(string changeLogKey)
		{
			return $@"select Content from {GetChangeLogContentTableName(changeLogKey)} where ContentId = @ContentId";
		}

		public string ChangeRowsExistSql(string changeLogKey)
		{
			// limit 1 returns at most one row, so the table can be tested for any rows without
			// reading all of it.
			return $@"select 1 from {GetChangeLogChangeTableName(changeLogKey)} limit 1";
		}

		public string ContentRowsExistSql(string changeLogKey)
		{
			return $@"select 1 from {GetChangeLogContentTableName(changeLogKey)} limit 1";
		}

		public string CreateChangeLogSql()
		{
			return $@"insert into ChangeLog(ChangeLogKey, State, Timestamp) values (@ChangeLogKey, @State, @Timestamp)";
		}

		public string UpdateChangeLogSql()
		{
			// The Timestamp = @CurrentTimestamp condition makes the update change nothing when the
			// stored timestamp no longer matches the expected one.
			return $@"update ChangeLog set State = @State, Timestamp = @Timestamp where ChangeLogkey = @ChangeLogKey and Timestamp = @CurrentTimestamp";
		}

		public string CreateChangeSql(string changeLogKey)
		{
			return $@"insert into {GetChangeLogChangeTableName(changeLogKey)} (LastSequence, ContentId) values(@LastSequence, @ContentId)";
		}

		public DbTable ContentTable(string changeLogKey)
		{
			return DbTable.Create(GetChangeLogContentTableName(changeLogKey), ContentTableColumns);
		}

		public string CreateChangeLogChangeTableSql(string changeLogKey)
		{
			// Every occurrence of the {TableName} placeholder in the script is replaced with the
			// table name for this key.
			return ChangeLogDbScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
		}

		public string CreateChangeLogContentTableSql(string changeLogKey)
		{
			return ChangeLogDbScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
		}

		public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
		{
			return ChangeLogDbScripts.CreateEntitySourceMapTable.Replace("{TableName}", GetEntitySourceMapTableName(publicChangeLogKey));
		}

		public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters)
		{
			// Each parameter name gets an @ prefix, so names p0 and p1 give LastSequence in
			// (@p0,@p1).
			return $@"delete from {GetChangeLogChangeTableName(changeLogKey)} where LastSequence in ({string.Join(",", lastSequenceParameters.Select(p => "@" + p))})";
		}

		public string DeleteAllChangesSql(string changeLogKey)
		{
			return $@"delete from {GetChangeLogChangeTableName(changeLogKey)}";
		}

		public string DeleteAllContentSql(string changeLogKey)
		{
			return $@"delete from {GetChangeLogContentTableName(changeLogKey)}";
		}

		public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters)
		{
			return $@"delete from {GetChangeLogContentTableName(changeLogKey)} where ContentId in ({string.Join(",", contentIdParameters.Select(p => "@" + p))})";
		}

		public string DeleteTableSql(string tableName)
		{
			return $@"drop table if exists {tableName}";
		}

		public string CopyTableDataSql(string srcTableName, string dstTableName)
		{
			// Copies with select *, so the destination needs the same number of columns as the
			// source, in matching order.
			StringBuilder sql = new StringBuilder("insert into ");
			sql.Append(dstTableName)
				.Append(" select * from ")
				.Append(srcTableName)
				;

			return sql.ToString();
		}

		public string GetChangeLogChangeTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogKey);
		}

		public string GetChangeLogContentTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetChangeLogContentTableName(changeLogKey);
		}

		public string GetEntitySourceMapTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetEntitySourceMapTableName(changeLogKey);
		}

		public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters)
		{
			// Filters on EntityTypeId together with the listed source ids, and one @EntityTypeId
			// parameter covers the whole list.
			return
				$@"select EntitySourceId, CurrentChangeSequence from {GetEntitySourceMapTableName(publicChangeLogKey)} where EntityTypeId = @EntityTypeId and EntitySourceId in ({string.Join(",", entitySourceIdParameters.Select(p => "@" + p))})";
		}

		public string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters)
		{
			return
				$@"select EntityId, EntitySourceId from {GetEntitySourceMapTableName(publicChangeLogKey)} where EntityTypeId = @EntityTypeId and EntityId in ({string.Join(",", entityIdParameters.Select(p => "@" + p))})";
		}

		public DbTable EntitySourceMapTable(string publicChangeLogKey)
		{
			return DbTable.Create(GetEntitySourceMapTableName(publicChangeLogKey), EntitySourceMapTableColumns);
		}

		public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey)
		{
			// The entry is located by type id and source id, and only CurrentChangeSequence
			// changes.
			return
				$@"update {GetEntitySourceMapTableName(publicChangeLogKey)} set CurrentChangeSequence = @CurrentChangeSequence where EntityTypeId = @EntityTypeId and EntitySourceId = @EntitySourceId";
		}
	}
}
