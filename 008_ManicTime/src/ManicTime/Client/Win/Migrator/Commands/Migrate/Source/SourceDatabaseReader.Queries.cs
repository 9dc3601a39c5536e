/*
 * Reads records out of an old SQL Server Compact database so they can be migrated, with one method
 * per kind of record. Settings stored as JSON text in the SchemaMigration table come back as
 * single deserialized objects. Tables are streamed by lazy iterators that map each row's object
 * array to a source record. The public table readers first ask DbHasTable and open their own
 * read-only connection through OpenConnection, while the private Read iterators use a connection
 * their caller passes in. The folder and group readers build their queries through one condition
 * overload and ParameterList, and every iterator checks the cancellation token once per row.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Globalization;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Database;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets;
using Newtonsoft.Json;


namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        /// <summary>
        /// Returns the stored last-pomodoro-tag setting, or null when there is none. The setting is
        /// kept as JSON text in the Description column of SchemaMigration rows, so the row is found
        /// with a LIKE pattern on that text rather than by a key column.
        /// </summary>
        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag.SourceLastPomodoroTag GetLastPomodoroTag(CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetLastPomodoroTag"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The pattern needs Type before Name in the text, because its pieces match in
                    // order. The % after each value also lets longer values with the same start
                    // match. TOP(1) with ORDER BY Sequence DESC returns the row with the highest
                    // Sequence when several rows carry the setting.
                    var sql = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '%Type\":\"ApplicationSetting%\"Name\":\"ManicTime/LastPomodoroTag%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(sql);
                    // When the query gives no value, control leaves the using block, which
                    // disposes the connection, and the method returns null. Otherwise the whole
                    // Description text is deserialized as the setting object.
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag.SourceLastPomodoroTag>(data);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Works like GetLastPomodoroTag but for the recent-searches setting. It returns the
        /// matching SchemaMigration row with the highest Sequence, deserialized, or null.
        /// </summary>
        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch.SourceRecentSearches GetRecentSearches(
            CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetRecentSearches"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var sql = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '%Type\":\"ApplicationSetting%\"Name\":\"ManicTime/RecentSearches%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(sql);
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch.SourceRecentSearches>(data);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Works the same way for the plugin export settings stored under the Export path. It
        /// returns the matching row with the highest Sequence, or null when no row matches.
        /// </summary>
        public ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport.SourceQuickBooksExportSettings GetQuickBooksExportSettings(
            CancellationToken cancellationToken)
        {
            using (Trace.Scope("SourceDatabaseReader.GetQuickBooksExportSettings"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var sql = "SELECT TOP(1) Description FROM [SchemaMigration] WHERE Description LIKE '%Type\":\"ApplicationSetting%\"Name\":\"ManicTime/Export/QuickBooks/Plugin/Settings%' ORDER BY Sequence DESC";
                    var data = conn.ExecuteScalar<string>(sql);
                    if (data is not null)
                    {
                        return JsonConvert.DeserializeObject<ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport.SourceQuickBooksExportSettings>(data);
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Streams the tag source instance rows ordered by id. Because this is an iterator, nothing
        /// runs at the call. The DbHasTable check, the connection and the query all happen on the
        /// first MoveNext. A missing table gives an empty sequence, not an error.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceDocument> GetTagSourceInstanceDocuments(CancellationToken cancellationToken)
        {
            if (DbHasTable("TagSourceInstanceDocument"))
            {
                // The connection opened here goes into the wrapper. The using declaration disposes
                // the wrapper when the loop ends, when an exception escapes, or when the caller
                // stops early and disposes the enumerator.
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT TagSourceInstanceId, PluginId, Settings, DocumentVersion, ModifiedDate, ModifiedToken from [TagSourceInstanceDocument] ORDER BY TagSourceInstanceId", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    // Checked before each row is mapped, so a cancelled migration stops between
                    // rows. OpenConnection has already checked the token once before opening.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The id column is required; a NULL there makes the cast throw. The row holds no
                    // name, starting tags or approval flag, so those stay at their defaults.
                    yield return new SourceTagSourceInstanceDocument
                    {
                        DocumentId = (int)current[0],
                        ServiceProviderId = (string)current[1].ValueOrDefault(),
                        SerializedSettings = (string)current[2].ValueOrDefault()
                    };
                }
            }
        }

        /// <summary>
        /// Streams cache documents one per row, ordered by instance id. It yields nothing when the
        /// table is missing.
        /// </summary>
        public IEnumerable<SourceTagSourceInstanceCacheDocument> GetTagSourceInstanceCacheDocuments(
            CancellationToken cancellationToken)
        {
            if (DbHasTable("TagSourceInstanceCacheDocument"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT TagSourceInstanceId, Type, Value, DocumentVersion, ModifiedDate, ModifiedToken from [TagSourceInstanceCacheDocument] ORDER BY TagSourceInstanceId", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Value holds the cache document as JSON (its tags and timestamp); the row's
                    // id is the instance it belongs to. A NULL Value gives a document without tags.
                    var value = (string)current[2].ValueOrDefault();
                    // The instance id is assigned after deserialization, so the row's id column
                    // overrides any TagSourceInstanceId the JSON itself carries.
                    var document = value != null
                        ? JsonConvert.DeserializeObject<SourceTagSourceInstanceCacheDocument>(value, NoMetadataJson.Settings)
                        : new SourceTagSourceInstanceCacheDocument();
                    document.TagSourceInstanceId = (int)current[0];
                    yield return document;
                }
            }
        }

        /// <summary>
        /// Streams the saved server connections ordered by Id, or nothing when the server table is
        /// missing. Columns are read by position, so each index in the mapping must match its place
        /// in the SELECT list; index 10 is syncUserData.
        /// </summary>
        public IEnumerable<SourceServer> GetServers(CancellationToken cancellationToken)
        {
            if (DbHasTable("server"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT Id, Uri, Name, Username, Password, lastServerSync, lastServerSyncVersion, localClientModifiedDate, syncEnabled, uniqueId, syncUserData, sortOrder, ManicTimeDataOwnerId, sharingEnabled from [server] ORDER BY Id", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    // If ValueOrNull gives no value for the sync flag, GetValueOrDefault turns it
                    // into 0, which maps to false.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The syncUserData flag (the user's tags are synced from the server) becomes a
                    // boolean, where any non-zero value means true. The row holds no approval
                    // setting, so ApproveServerTagsType stays Unknown.
                    yield return new SourceServer
                    {
                        ServerId = (int)current[0],
                        Url = (string)current[1].ValueOrDefault(),
                        Username = (string)current[3].ValueOrDefault(),
                        Password = (string)current[4].ValueOrDefault(),
                        SyncTagsFromServer = current[10].ValueOrNull<int>().GetValueOrDefault() != 0
                    };
                }
            }
        }

        /// <summary>
        /// Streams server document rows ordered by server and then file name. Each record keeps
        /// only the server id, so a server with three files gives three records with the same
        /// ServerId.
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
                    // The row names the server only; the document holds no paused flag.
                    yield return new SourceServerDocument
                    {
                        ServerId = (int)current[0]
                    };
                }
            }
        }

        /// <summary>
        /// The id columns are read as nullable ints, so a missing value becomes 0 rather than
        /// throwing. The row names no server, so ServerId stays 0.
        /// </summary>
        public IEnumerable<SourceTimelineShare> GetTimelineShares(CancellationToken cancellationToken)
        {
            // The rows are ordered by the share's own Id, which is column 2, not by the first
            // selected column. The timeline id is read from column 1.
            if (DbHasTable("timelineshare"))
            {
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT MembershipUserId, TimelineId, Id, Accepted, CanModifyPrivateActivities, FromViewTime, ToViewTime from [timelineshare] ORDER BY Id", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    yield return new SourceTimelineShare
                    {
                        TimelineShareId = current[2].ValueOrNull<int>().GetValueOrDefault(),
                        TimelineId = current[1].ValueOrNull<int>().GetValueOrDefault()
                    };
                }
            }
        }

        /// <summary>
        /// Streams the plugin's per-project daily time entry documents. Index1 uses the invariant
        /// culture so the date text keeps the same digits and separators on every machine, and any
        /// time of day in StartDate is dropped by the format.
        /// </summary>
        public IEnumerable<SourceFreshBooksDailyTimeEntryPerProjectDocument> GetFreshBooksDailyTimeEntryPerProjectDocuments(
            CancellationToken cancellationToken)
        {
            if (DbHasTable("FreshBooksDailyTimeEntryPerProjectDocument"))
            {
                // The query has no ORDER BY, so documents arrive in whatever order the database
                // returns them.
                using var dataReaderWrapper = DataReaderWrapper.ForRead(OpenConnection(cancellationToken), "SELECT Id, StartDate, EndDate, ProjectId, SentUserId, SentDate, ExportInfoId, TimeEntriesDocument, DocumentVersion, ModifiedDate, ModifiedToken, LastExportDate from [FreshBooksDailyTimeEntryPerProjectDocument]", new object[0]);
                object[] current;
                while (dataReaderWrapper.Read(out current))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The document is indexed by its day (StartDate, as "yyyy-MM-dd") and its
                    // project; TimeEntriesDocument holds the plugin's time entry ids as a JSON
                    // array. Both are read as required, so a NULL there throws.
                    yield return new SourceFreshBooksDailyTimeEntryPerProjectDocument
                    {
                        PluginOwnedTimeEntryIds = JsonConvert.DeserializeObject<string[]>((string)current[7], NoMetadataJson.Settings),
                        Index1 = ((DateTime)current[1]).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        Index2 = (string)current[3].ValueOrDefault()
                    };
                }
            }
        }

        public int? GetSequenceValue(string sequenceName, CancellationToken cancellationToken)
        {
            // The trace scope name includes the sequence name, so lookups of different sequences
            // appear as separate scopes.
            using (Trace.Scope("SourceDatabaseReader.GetSequenceValue(" + sequenceName + ")"))
            {
                using (var conn = OpenConnection(cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string query = "SELECT SequenceValue FROM [SCHEMA_TRACKER] WHERE SequenceName = @Name";
                    return  conn.ExecuteScalar<int?>(query, new KeyValuePair<string, object>[] { new KeyValuePair<string, object>("Name", sequenceName) });
                }
            }
        }


        /// <summary>
        /// The readers below are iterators that take over the connection they are given: it is
        /// disposed, with the reader, when enumeration ends or the enumerator is disposed.
        /// Cancellation is checked once per row.
        /// </summary>
        private IEnumerable<SourceTimeline> ReadTimelines(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            // Every column is cast directly, with no ValueOrDefault as the public readers use. The
            // constructor arguments follow the SELECT list position by position, so adding or
            // reordering a column means changing both places.
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT TimelineId, TypeName, DisplayName, DisplayOrder, GenericTypeName, SourceTypeName, SourceAddress, UpdateInterval, TextData FROM [Timeline] ORDER BY TimelineId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceTimeline(
                    (int)current[0],
                    (string)current[1],
                    (string)current[2],
                    (int)current[3],
                    (string)current[4],
                    (string)current[5],
                    (string)current[6],
                    (int)current[7],
                    (string)current[8]);
            }
        }

        private IEnumerable<SourceFolder> ReadFolders(SqlCeConnection connection, int timelineId, CancellationToken cancellationToken)
        {
            return ReadFolders(connection, "TimelineId = @p0", new object[] { timelineId }, cancellationToken);
        }

        private IEnumerable<SourceFolder> ReadFolders(SqlCeConnection connection, int[] folderIds, CancellationToken cancellationToken)
        {
            return ReadFolders(connection, "FolderId IN (" + ParameterList(folderIds.Length) + ")", folderIds.Cast<object>().ToArray(), cancellationToken);
        }

        /// <summary>
        /// Folders are found by the hash of their key (KeyHash), as the long keys themselves are
        /// not compared in the database; the callers pass key hashes.
        /// </summary>
        private IEnumerable<SourceFolder> ReadFolders(SqlCeConnection connection, string[] folderKeys, CancellationToken cancellationToken)
        {
            // A string[] is passed directly where object[] is expected, through array covariance,
            // so no boxing or copy is needed here.
            return ReadFolders(connection, "KeyHash IN (" + ParameterList(folderKeys.Length) + ")", folderKeys, cancellationToken);
        }

        /// <summary>
        /// The condition is spliced into the SQL text, while its values go in as parameters. The
        /// ORDER BY returns folders sorted by FolderId whatever order the ids or keys were passed
        /// in.
        /// </summary>
        private IEnumerable<SourceFolder> ReadFolders(SqlCeConnection connection, string condition, object[] parameters, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT FolderId, DisplayName, Color, [Key] FROM [Folders] WHERE " + condition + " ORDER BY FolderId", parameters);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceFolder(
                    (int)current[0],
                    (string)current[1],
                    (int)current[2],
                    (string)current[3]);
            }
        }

        private IEnumerable<SourceGroup> ReadGroups(SqlCeConnection connection, int[] groupIds, CancellationToken cancellationToken)
        {
            return ReadGroups(connection, "GroupId IN (" + ParameterList(groupIds.Length) + ")", groupIds.Cast<object>().ToArray(), cancellationToken);
        }

        /// <summary>
        /// Groups are found by the hash of their key (KeyHash), like folders.
        /// </summary>
        private IEnumerable<SourceGroup> ReadGroups(SqlCeConnection connection, string[] groupKeys, CancellationToken cancellationToken)
        {
            return ReadGroups(connection, "KeyHash IN (" + ParameterList(groupKeys.Length) + ")", groupKeys, cancellationToken);
        }

        /// <summary>
        /// Ten columns feed the SourceGroup constructor in SELECT order. The two icons are read as
        /// byte arrays, FolderId is read as int? so it may be missing, and DeleteWhenNotUsed and
        /// SkipColor are read as bool.
        /// </summary>
        private IEnumerable<SourceGroup> ReadGroups(SqlCeConnection connection, string condition, object[] parameters, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT GroupId, DisplayName, Color, Icon16, Icon32, FolderId, TextData, [Key], DeleteWhenNotUsed, SkipColor FROM [Groups] WHERE " + condition + " ORDER BY GroupId", parameters);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceGroup(
                    (int)current[0],
                    (string)current[1],
                    (int)current[2],
                    (byte[])current[3],
                    (byte[])current[4],
                    (int?)current[5],
                    (string)current[6],
                    (string)current[7],
                    (bool)current[8],
                    (bool)current[9]);
            }
        }

        /// <summary>
        /// One row per group of a list, ordered by list and group, so each list's rows come
        /// together; a list without groups has one row with a NULL group and gets no group ids.
        /// </summary>
        private IEnumerable<SourceGroupList> ReadGroupLists(SqlCeConnection connection, int[] groupListIds, CancellationToken cancellationToken)
        {
            // The ORDER BY on GroupListId keeps each list's rows next to each other. The loop
            // notices a new list only when the id changes, so without that sort one list could be
            // split into several records.
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT gl.GroupListId, gl.DeleteWhenNotUsed, gl.Color, glg.GroupId FROM [GroupList] gl LEFT OUTER JOIN [GroupListGroup] glg ON glg.GroupListId = gl.GroupListId WHERE gl.GroupListId IN (" + ParameterList(groupListIds.Length) + ") ORDER BY gl.GroupListId, glg.GroupId", groupListIds.Cast<object>().ToArray());
            object[] current;
            // listRow holds the last row seen, whose list is still being collected. groupIds
            // gathers that list's group ids.
            object[] listRow = null;
            var groupIds = new List<int>();
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A change of list id closes the previous list. ToArray copies the ids before
                // Clear, so the yielded record keeps them. For the rows (1,5), (1,7), (2,NULL),
                // list 1 is yielded with groups [5, 7] when the row for list 2 arrives.
                if (listRow != null && (int)listRow[0] != (int)current[0])
                {
                    yield return new SourceGroupList((int)listRow[0], (bool)listRow[1], (int?)listRow[2], groupIds.ToArray());
                    groupIds.Clear();
                }
                listRow = current;
                if (current[3] != null)
                    groupIds.Add((int)current[3]);
            }
            // The last list has no following row to close it, so it is yielded here. In the trace
            // above this yields list 2 with no groups. With no rows at all, listRow stays null and
            // nothing is yielded.
            if (listRow != null)
                yield return new SourceGroupList((int)listRow[0], (bool)listRow[1], (int?)listRow[2], groupIds.ToArray());
        }

        /// <summary>
        /// Start and end are stored as local times with their offsets from UTC in minutes.
        /// </summary>
        private IEnumerable<SourceActivity> ReadActivities(SqlCeConnection connection, int timelineId, CancellationToken cancellationToken)
        {
            // An activity's group and group list are both read as int?, so either may be missing.
            // Activities come back in ActivityId order.
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT ActivityId, DisplayName, GroupId, GroupListId, StartLocalTime, StartUtcOffset, EndLocalTime, EndUtcOffset, TextData FROM [Activity] WHERE TimelineId = @p0 ORDER BY ActivityId", new object[] { timelineId });
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The stored times are marked Unspecified before each DateTimeOffset is built.
                // That constructor throws when a Utc-kind time has a non-zero offset, or when a
                // Local-kind time has an offset other than the machine's own. For example, 17:00
                // with offset 60 becomes 17:00 +01:00, which is 16:00 UTC.
                yield return new SourceActivity(
                    (int)current[0],
                    (string)current[1],
                    (int?)current[2],
                    (int?)current[3],
                    new DateTimeOffset(DateTime.SpecifyKind((DateTime)current[4], DateTimeKind.Unspecified), TimeSpan.FromMinutes((int)current[5])),
                    new DateTimeOffset(DateTime.SpecifyKind((DateTime)current[6], DateTimeKind.Unspecified), TimeSpan.FromMinutes((int)current[7])),
                    (string)current[8]);
            }
        }

        /// <summary>
        /// The statistics tables are each read in full and ordered by their own id. The links
        /// between them (group, timeline and folder ids) are kept as plain ids and are not joined
        /// here. GraphType and TimelineId are read as int?.
        /// </summary>
        private IEnumerable<SourceDbStatisticsGroup> ReadStatisticsGroups(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT StatisticsGroupId, Name, DisplayOrder, StatisticsGroupType, GraphType, GroupBy, UpdatedTimestamp, TimelineId FROM [StatisticsGroup] ORDER BY StatisticsGroupId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbStatisticsGroup
                {
                    StatisticsGroupId = (int)current[0],
                    Name = (string)current[1],
                    DisplayOrder = (int)current[2],
                    StatisticsGroupType = (int)current[3],
                    GraphType = (int?)current[4],
                    GroupBy = (int)current[5],
                    UpdatedTimestamp = (int)current[6],
                    TimelineId = (int?)current[7]
                };
            }
        }

        /// <summary>
        /// StatisticsGroupId is cast as int, while TimelineId is cast as int?, so only the timeline
        /// link is read as optional.
        /// </summary>
        private IEnumerable<SourceDbStatistics> ReadStatistics(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT StatisticsId, Name, Color, IsVisible, StatisticsType, StatisticsGroupId, TimelineId FROM [Statistics] ORDER BY StatisticsId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbStatistics
                {
                    StatisticsId = (int)current[0],
                    Name = (string)current[1],
                    Color = (int)current[2],
                    IsVisible = (bool)current[3],
                    StatisticsType = (string)current[4],
                    StatisticsGroupId = (int)current[5],
                    TimelineId = (int?)current[6]
                };
            }
        }

        /// <summary>
        /// TopType stays as text, and FolderId is read as int?.
        /// </summary>
        private IEnumerable<SourceDbTopStatistics> ReadTopStatistics(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT TopStatisticsId, TopCount, TopType, FolderId FROM [TopStatistics] ORDER BY TopStatisticsId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbTopStatistics
                {
                    TopStatisticsId = (int)current[0],
                    TopCount = (int)current[1],
                    TopType = (string)current[2],
                    FolderId = (int?)current[3]
                };
            }
        }

        /// <summary>
        /// Reads only the id and the operator text of each group statistic.
        /// </summary>
        private IEnumerable<SourceDbGroupStatistics> ReadGroupStatistics(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT GroupStatisticsId, Operator FROM [GroupStatistics] ORDER BY GroupStatisticsId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbGroupStatistics
                {
                    GroupStatisticsId = (int)current[0],
                    Operator = (string)current[1]
                };
            }
        }

        /// <summary>
        /// GroupStatisticsId is cast as int, while GroupId and FolderId are both read as int?.
        /// </summary>
        private IEnumerable<SourceDbGroupStatisticsGroup> ReadGroupStatisticsGroup(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, "SELECT GroupStatisticsGroupId, GroupStatisticsId, GroupId, FolderId FROM [GroupStatisticsGroup] ORDER BY GroupStatisticsGroupId", new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new SourceDbGroupStatisticsGroup
                {
                    GroupStatisticsGroupId = (int)current[0],
                    GroupStatisticsId = (int)current[1],
                    GroupId = (int?)current[2],
                    FolderId = (int?)current[3]
                };
            }
        }

        /// <summary>
        /// Each timesheet is one JSON document; only sheets without a well-known id, or with id
        /// Main or Inbox, are read.
        /// </summary>
        private IEnumerable<SourceTimeSheet> ReadTimesheets(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            // Rows with a NULL WellKnownId need the separate IS NULL test, because NULL never
            // matches IN. Sheets with any other well-known id are left out.
            var sql = @"
					SELECT
						Data
					FROM TimeSheetsSnapshotState
					WHERE (WellKnownId IS NULL) OR (WellKnownId IN ('Main', 'Inbox'))";
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, sql, new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each Data value is deserialized with NoMetadataJson.Settings. The query has no
                // ORDER BY, so sheets arrive in database order.
                yield return JsonConvert.DeserializeObject<SourceTimeSheet>((string)current[0], NoMetadataJson.Settings);
            }
        }

        /// <summary>
        /// Each shortcut is one JSON document; every row is read.
        /// </summary>
        private IEnumerable<SourceTagShortcut> ReadTagShortcuts(SqlCeConnection connection, CancellationToken cancellationToken)
        {
            var sql = @"
					SELECT
						Data
					FROM TagShortcutStates";
            using var dataReaderWrapper = DataReaderWrapper.ForRead(connection, sql, new object[0]);
            object[] current;
            while (dataReaderWrapper.Read(out current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Shortcuts are deserialized the same way as timesheets. The order of rows is
                // whatever the database returns.
                yield return JsonConvert.DeserializeObject<SourceTagShortcut>((string)current[0], NoMetadataJson.Settings);
            }
        }

        /// <summary>
        /// True when the old database has the table; older databases lack some of them. Table
        /// names compare without regard to case.
        /// </summary>
        private bool DbHasTable(string tableName)
        {
            // Opens and disposes a connection of its own on each call, using
            // CancellationToken.None, so the table check itself cannot be cancelled. A cancelled
            // migration stops at the next OpenConnection or row check instead.
            using (var conn = OpenConnection(CancellationToken.None))
            {
                // The table name is bound as @name, and any count above zero counts as the table
                // being present.
                return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @name",
                    new KeyValuePair<string, object>("name", tableName)) > 0;
            }
        }

        /// <summary>
        /// "@p0, @p1, ..." for count values, as DataReaderWrapper binds them.
        /// </summary>
        private static string ParameterList(int count)
        {
            // For example, a count of 3 gives @p0, @p1, @p2, joined by comma and space to fit
            // inside an IN list.
            return string.Join(", ", Enumerable.Range(0, count).Select(i => "@p" + i));
        }

        /// <summary>
        /// Checks the token before opening, so a cancelled call opens nothing. The opened
        /// connection is returned to the caller, which must dispose it or pass it to a
        /// DataReaderWrapper that does.
        /// </summary>
        private SqlCeConnection OpenConnection(CancellationToken cancellationToken)
        {
            // The trace scope ends when the method returns, so it times only creating and opening
            // the connection, not the queries run on it afterwards.
            using (Trace.Scope("SourceDatabaseReader.GetConnection"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var conn = new SqlCeConnection(connectionString);
                conn.OpenReadonly();
                return conn;
            }
        }
    }
}
