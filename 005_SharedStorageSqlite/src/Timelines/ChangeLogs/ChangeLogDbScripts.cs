/*
 * Holds the SQL scripts that create the change-log tables and the change-log index tables. Each
 * script is read through ResourceHelper.GetStringResource once, when the type is initialized, and
 * is then shared as a read-only string.
 */
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs
{
	public static class ChangeLogDbScripts
	{
		/// <summary>
		/// SqliteTimelineDatabaseProvider replaces {TableName} in this script, and in the content
		/// and entity source map scripts, with a table name built for each change log.
		/// </summary>
		public static readonly string CreateChangeLogChangeTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogChangeTable.sql");

		public static readonly string CreateChangeLogContentTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateChangeLogContentTable.sql");

		public static readonly string CreateEntityChangeByEntityIdIndexTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityIdIndexTable.sql");

		public static readonly string CreateEntityChangeByEntityTypeAndIdIndexTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityChangeByEntityTypeAndIdIndexTable.sql");

		public static readonly string CreateEntityKeyIndexTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityKeyIndexTable.sql");

		public static readonly string CreateEntityReferenceCountIndexTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntityReferenceCountIndexTable.sql");

		public static readonly string CreateEntitySourceMapTable =
			ResourceHelper.GetStringResource("Timelines.ChangeLogs.Scripts.CreateEntitySourceMapTable.sql");
	}
}
