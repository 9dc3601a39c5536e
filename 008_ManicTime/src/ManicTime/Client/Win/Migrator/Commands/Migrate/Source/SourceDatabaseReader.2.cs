using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Threading;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Database;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;


namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag.SourceLastPomodoroTag GetLastPomodoroTag(CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetLastPomodoroTag"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Picks the newest saved value of this setting: rows are matched by the text
                    // pattern in Description and the highest Sequence wins, so older copies of the
                    // same setting are ignored.
                    var txt = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '@Type\":\"ApplicationSetting%\"Name\":\"ManicTime/LastPomodoroTag%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(txt);
                    // No matching row means the setting was never saved, so the caller gets null
                    // rather than an empty object.
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag.SourceLastPomodoroTag>(data);
                    }
                }
                // Reached only when no row matched; deserialization errors from a malformed row
                // are not caught here.
                return null;
            }
        }

        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch.SourceRecentSearches GetRecentSearches(
            CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetRecentSearches"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Same newest-row-wins lookup as the pomodoro tag, keyed on the recent
                    // searches setting name.
                    var txt = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '@Type\":\"ApplicationSetting%\"Name\":\"ManicTime/RecentSearches%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(txt);
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch.SourceRecentSearches>(data);
                    }
                }
                return null;
            }
        }

        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport.SourceQuickBooksExportSettings GetQuickBooksExportSettings(
            CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetQuickBooksExportSettings"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Same newest-row-wins lookup, keyed on the QuickBooks export plugin settings
                    // name.
                    var txt = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '@Type\":\"ApplicationSetting%\"Name\":\"ManicTime/Export/QuickBooks/Plugin/Settings%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(txt);
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport.SourceQuickBooksExportSettings>(data);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// This is an iterator, so the table check, the connection and the query all run only when
        /// the caller starts enumerating. The connection is disposed when enumeration finishes or
        /// the enumerator is disposed. A database without this table yields an empty sequence
        /// instead of failing.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument> GetTagSourceInstanceDocuments(CancellationToken cancellationToken)
        {
            if (DbHasTable("TagSourceInstanceDocument"))
            {
                // The connection opened here is handed to the reader wrapper, which disposes it
                // through the using declaration.
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT TagSourceInstanceId, PluginId, Settings, DocumentVersion, ModifiedDate, ModifiedToken from [TagSourceInstanceDocument] ORDER BY TagSourceInstanceId", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    // Cancellation is checked once per row, so a large table can be abandoned
                    // part-way and the caller keeps only the rows already yielded.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Columns cast without ValueOrDefault are treated as required; a DBNull there
                    // makes the cast throw InvalidCastException.
                    yield return new SourceTagSourceInstanceDocument(
                        (string)current[0], 
                        (string)current[1].ValueOrDefault(),
                        (string)current[2].ValueOrDefault(),
                        (int)current[3],
                        (DateTime)current[4],
                        (string)current[5].ValueOrDefault());
                }
            }
        }

        public IEnumerable<SourceTagSourceInstanceCacheDocument> GetTagSourceInstanceCacheDocuments(
            CancellationToken cancellationToken)
        {
            // Lazy like the other readers; a missing table yields nothing.
            if (DbHasTable("TagSourceInstanceCacheDocument"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT TagSourceInstanceId, Type, Value, DocumentVersion, ModifiedDate, ModifiedToken from [TagSourceInstanceCacheDocument] ORDER BY TagSourceInstanceId", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceTagSourceInstanceCacheDocument(
                        (string)current[0],
                        (string)current[1],
                        (string)current[2].ValueOrDefault(),
                        (int)current[3],
                        (DateTime)current[4],
                        (string)current[5].ValueOrDefault());
                }
            }
        }

        /// <summary>
        /// The table name is checked in lower case here, as it appears in the older schema.
        /// </summary>
        public IEnumerable<SourceServer> GetServers(CancellationToken cancellationToken)
        {
            if (DbHasTable("server"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT Id, Uri, Name, Username, Password, lastServerSync, lastServerSyncVersion, localClientModifiedDate, syncEnabled, uniqueId, syncUserData, sortOrder, ManicTimeDataOwnerId, sharingEnabled from [server] ORDER BY Id", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The integer flag columns become booleans, where any non-zero value means
                    // true.
                    yield return new SourceServer(
                        (int)current[0].ValueOrDefault(), 
                        (string)current[1].ValueOrDefault(), 
                        (string)current[2].ValueOrDefault(),
                        (string)current[3].ValueOrDefault(), 
                        (string)current[4].ValueOrDefault(), 
                        (int)current[5].ValueOrDefault(), 
                        (int)current[6].ValueOrDefault(),
                        (DateTime)current[7].ValueOrDefault(),
                        (int)current[8] != 0,
                        (string)current[9].ValueOrDefault(),
                        (int)current[10] != 0,
                        (int)current[11],
                        (int)current[12],
                        current[13] == null || (int)current[13] != 0);
                }
            }
        }

        /// <summary>
        /// Ordered by server and then file name, so all documents of one server arrive together.
        /// </summary>
        public IEnumerable<SourceServerDocument> GetServerDocuments(CancellationToken cancellationToken)
        {
            if (DbHasTable("ServerDocument"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT ServerId, FileName, RelativePath, ModifiedDate, ModifiedToken from [ServerDocument] ORDER BY ServerId, FileName", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceServerDocument(
                        (int)current[0], 
                        (string)current[1].ValueOrDefault(), 
                        (string)current[2].ValueOrDefault(),
                        (DateTime)current[3].ValueOrDefault(),
                        (string)current[4].ValueOrDefault());
                }
            }
        }

        /// <summary>
        /// Every column is read as a nullable int, so missing values pass through as null rather
        /// than throwing. A null Accepted or CanModifyPrivateActivities compares as not equal to 0
        /// and so becomes true.
        /// </summary>
        public IEnumerable<SourceTimelineShare> GetTimelineShares(CancellationToken cancellationToken)
        {
            if (DbHasTable("timelineshare"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT MembershipUserId, TimelineId, Id, Accepted, CanModifyPrivateActivities, FromViewTime, ToViewTime from [timelineshare] ORDER BY Id", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceTimelineShare(
                        current[0].ValueOrNull<int>(), 
                        current[1].ValueOrNull<int>(), 
                        current[2].ValueOrNull<int>(), 
                        current[3].ValueOrNull<int>() != 0,
                        current[4].ValueOrNull<int>() != 0,
                        current[5].ValueOrNull<int>(), 
                        current[6].ValueOrNull<int>());
                }
            }
        }

        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetFreshBooksDailyTimeEntryPerProjectDocuments(
            CancellationToken cancellationToken)
        {
            // The query has no ORDER BY, so rows arrive in whatever order the engine returns them.
            if (DbHasTable("FreshBooksDailyTimeEntryPerProjectDocument"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT Id, StartDate, EndDate, ProjectId, SentUserId, SentDate, ExportInfoId, TimeEntriesDocument, DocumentVersion, ModifiedDate, ModifiedToken, LastExportDate from [FreshBooksDailyTimeEntryPerProjectDocument]", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // StartDate, EndDate, SentUserId, TimeEntriesDocument and the date columns are
                    // read as required; a DBNull in any of them throws on the cast.
                    yield return new SourceFreshBooksDailyTimeEntryPerProjectDocument(
                        (string)current[0].ValueOrDefault(),
                        (int)current[1],
                        (int)current[2],
                        (string)current[3].ValueOrDefault(),
                        (int)current[4],
                        (DateTime)current[5],
                        (string)current[6].ValueOrDefault(),
                        (string)current[7],
                        (int)current[8],
                        (DateTime)current[9],
                        (string)current[10].ValueOrDefault(),
                        (DateTime)current[11]);
                }
            }
        }

        /// <summary>
        /// Reads one tracker sequence so the new store can continue numbering from the old value.
        /// The name is passed as a parameter, not concatenated into the SQL.
        /// </summary>
        public int? GetSequenceValue(string sequenceName, CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetSequenceValue(" + sequenceName + ")"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string query = "SELECT SequenceValue FROM [SCHEMA_TRACKER] WHERE SequenceName = @Name";
                    // The result is nullable, so a missing or null sequence value is reported to
                    // the caller as null rather than as 0.
                    return  conn.ExecuteScalar<int?>(query, new KeyValuePair<string, object>[] { new KeyValuePair<string, object>("Name", sequenceName) });
                }
            }
        }


        /// <summary>
        /// Every call opens a new read-only connection, and ownership passes to the caller, which
        /// must dispose it. The trace scope closes on return but the connection stays open.
        /// </summary>
        private SqlCeConnection OpenConnection(CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetConnection"))
            {
                // Checked before opening, so a cancelled run does not touch the database file at
                // all.
                cancellationToken.ThrowIfCancellationRequested();
                var conn = new SqlCeConnection(connectionString);
                conn.OpenReadonly();
                return conn;
            }
        }
    }
}
