/*
 * Supplies SQL text and table descriptions for change logs, each named by a change log key. It
 * lists change log tables and creates and updates change log rows. It also creates, queries,
 * clears, copies and drops the per-key change and content tables, and maintains an entity source
 * map per public change log key.
 */
using Shared.Storage.DocumentDb.Sql;
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public interface ISqlTimelineDatabaseProvider
    {
        SqlConnectionInfo ConnectionInfo { get; }

        string GetChangeLogTablesSql();

        string GetChangeRowsSql(string changeLogKey);

        string GetContentSql(string changeLogKey);

        string ChangeRowsExistSql(string changeLogKey);

        string ContentRowsExistSql(string changeLogKey);

        string CreateChangeLogSql();

        string UpdateChangeLogSql();

        string CreateChangeSql(string changeLogKey);

        /// <summary>
        /// Returns a DbTable rather than SQL text, in the form IDatabaseTransaction.InsertRowsAsync
        /// accepts.
        /// </summary>
        DbTable ContentTable(string changeLogKey);

        string CreateChangeLogChangeTableSql(string changeLogKey);
        string CreateChangeLogContentTableSql(string changeLogKey);
        string CreateEntitySourceMapTableSql(string publicChangeLogKey);

        /// <summary>
        /// The SQL varies with the strings passed in, as in every method here that takes an
        /// IEnumerable&lt;string&gt;.
        /// </summary>
        string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters);

        string DeleteAllChangesSql(string changeLogKey);

        string DeleteAllContentSql(string changeLogKey);

        string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters);

        string DeleteTableSql(string changeLogKey);

        /// <summary>
        /// Takes two keys, so data moves between the tables of different change logs.
        /// </summary>
        string CopyTableDataSql(string srcChangeLogKey, string dstChangeLogKey);
        string GetChangeLogChangeTableName(string changeLogKey);
        string GetChangeLogContentTableName(string changeLogKey);
        string GetEntitySourceMapTableName(string changeLogKey);
        string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters);
        string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters);
        DbTable EntitySourceMapTable(string publicChangeLogKey);
        string UpdateEntitySourceMapEntrySql(string publicChangeLogKey);
    }
}
