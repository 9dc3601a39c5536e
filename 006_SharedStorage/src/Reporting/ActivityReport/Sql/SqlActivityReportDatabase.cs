/*
 * Stores activity reports in one SQL database and answers reads over them. Timeline publish keys
 * are first resolved to report ids; writes run in transactions and reads on connections.
 * UpdateReportAsync runs a fixed order inside one transaction: take the common-group lock, read
 * the stored common ids, save common groups and group lists, write entity rows through
 * SqlReportDatabaseHelper, move the times of groups whose common id changed, then write activities
 * and time deltas, updating the cache only after commit. Deletion clears rows with repeated
 * garbage statements before removing the report, and the total queries share QueryTotalsAsync for
 * key lookup and hour-range parameters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Profiling;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// The activity report in one SQL database. Reports are documents of the reporting database;
    /// a report's rows carry its report id. Groups and group lists of one type and key share a
    /// common id across reports, and group times are kept per common id.
    /// </summary>
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Opened with the activity provider's connection info and handed to EntityReportDatabase,
        /// so both work on the same database.
        /// </summary>
        private readonly ISqlDatabase _database;
        private readonly ISqlActivityReportDatabaseProvider _activityDatabaseProvider;
        private readonly ISqlEntityReportDatabaseProvider _entityDatabaseProvider;
        /// <summary>
        /// Hands out common group ids, common group list ids and the lock value, always inside a
        /// transaction in this class.
        /// </summary>
        private readonly ISqlSequence _sequence;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly SqlEntityReportCache _entityReportCache;
        /// <summary>
        /// Receives each saved common group after an update commits, and gets EnableCache(true)
        /// when garbage collection deleted rows.
        /// </summary>
        private readonly SqlActivityReportCache _activityReportCache;
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly TenantAccessor _tenantAccessor;
        /// <summary>
        /// Notified only after a deletion has been committed.
        /// </summary>
        private readonly IObserver<ReportDeleted> _reportDeletedObserver;
        private readonly ILogger<SqlActivityReportDatabase> _logger;

        /// <summary>
        /// Built in the constructor over the same database, entity provider, reporting database and
        /// entity cache as this object.
        /// </summary>
        public IEntityReportDatabase EntityReportDatabase { get; }

        /// <summary>
        /// Read from the accessor on each use, so the cache update after commit uses the tenant
        /// current at that moment.
        /// </summary>
        private Tenant Tenant => _tenantAccessor.Tenant;

        /// <summary>
        /// The environment, user, team and category providers name tables of the same database
        /// that this report does not write.
        /// </summary>
        public SqlActivityReportDatabase(
            ISqlDatabaseProvider databaseProvider,
            ISqlActivityReportDatabaseProvider activityDatabaseProvider,
            ISqlEntityReportDatabaseProvider entityDatabaseProvider,
            ISqlEnvironmentReportDatabaseProvider environmentDatabaseProvider,
            ISqlUserReportDatabaseProvider userDatabaseProvider,
            SqlTeamReportDatabaseProvider teamDatabaseProvider,
            SqlCategoryReportDatabaseProvider categoryDatabaseProvider,
            ISqlSequence sequence,
            SqlReportingDatabase reportingDatabase,
            SqlDocumentDatabase documentDatabase,
            SqlEntityReportCache entityReportCache,
            SqlActivityReportCache activityReportCache,
            CommonReportingQueries commonReportingQueries,
            TenantAccessor tenantAccessor,
            IObserver<ReportDeleted> reportDeletedObserver,
            ILogger<SqlActivityReportDatabase> logger,
            ILogger<SqlEntityReportDatabase> entityReportDatabaseLogger)
        {
            // The database is chosen by the activity provider's connection info.
            _database = databaseProvider.GetDatabase(activityDatabaseProvider.ConnectionInfo);
            _activityDatabaseProvider = activityDatabaseProvider;
            _entityDatabaseProvider = entityDatabaseProvider;
            _sequence = sequence;
            _reportingDatabase = reportingDatabase;
            _entityReportCache = entityReportCache;
            _activityReportCache = activityReportCache;
            _commonReportingQueries = commonReportingQueries;
            _tenantAccessor = tenantAccessor;
            _reportDeletedObserver = reportDeletedObserver;
            _logger = logger;
            // The reporting database is configured with the document database before the entity
            // report database is built on it.
            _reportingDatabase.Configure(documentDatabase);
            EntityReportDatabase = new SqlEntityReportDatabase(_database, entityDatabaseProvider, reportingDatabase, entityReportCache, ReportName);
        }

        /// <summary>
        /// Lists the reports stored under this report name, unwrapped from their stored records to
        /// Report.
        /// </summary>
        public async Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _reportingDatabase.GetReportsAsync(connection, ReportName, cancellationToken).ConfigureAwait(false)).Select(r => r.Report).ToArray();
        }

        /// <summary>
        /// Gives null when the timeline has no report under this name.
        /// </summary>
        public async Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _reportingDatabase.GetReportAsync(connection, ReportName, timelinePublishKey, cancellationToken).ConfigureAwait(false))?.Report;
        }

        /// <summary>
        /// Writes one update in one transaction: common groups and group lists first (their ids go
        /// into the entity and activity rows), then the entity rows, the times of groups whose
        /// common id changed, the activity rows and the time deltas.
        /// </summary>
        public async Task<Report> UpdateReportAsync(ReportUpdate update, ActivityReportUpdate activityUpdate, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.UpdateReport"))
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Taken first, so every later read and write of common groups in this transaction
                // comes after the lock value is written.
                await LockCommonGroupsAsync(transaction, cancellationToken).ConfigureAwait(false);

                // Null for a timeline without a stored report; SingleOrDefault would throw if the
                // lookup returned two ids.
                var storedReportId = (await _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(transaction, ReportName, new[] { update.TimelinePublishKey }, cancellationToken).ConfigureAwait(false))
                    .Keys.Cast<int?>().SingleOrDefault();
                // Stored common ids are read before SqlReportDatabaseHelper rewrites the group
                // rows, since the moves below compare old ids with new ones. Column 12 of the
                // groups query and column 7 of the group lists query hold the common id. A null
                // storedReportId yields empty maps, so nothing moves.
                var storedGroups = ReadStoredCommonIds(transaction, storedReportId, update.UpdateGroups.Select(g => g.GroupId), p => _entityDatabaseProvider.GetGroupsSql(p, null, null), 12);
                var storedGroupLists = ReadStoredCommonIds(transaction, storedReportId, update.UpdateGroupLists.Select(g => g.GroupListId), p => _entityDatabaseProvider.GetGroupListsSql(p, null), 7);

                // Common groups still carrying CommonId 0 get ids in SaveCommonGroupsAsync. The
                // dictionary built from them must then hold the common key of every created and
                // updated group, or the indexer below throws.
                var commonGroups = CreateCommonGroupUpdates(transaction, update, cancellationToken);
                await SaveCommonGroupsAsync(transaction, commonGroups, cancellationToken).ConfigureAwait(false);
                var commonGroupIds = commonGroups.ToDictionary(g => g.CommonKey, g => g.CommonId);
                update.CreateGroups.Concat(update.UpdateGroups).Each(g => g.CommonId = commonGroupIds[new ActivityReportCommonKey(g)]);

                // Same order for group lists: their common ids must be set before the entity rows
                // and activity names are written.
                var commonGroupLists = CreateCommonGroupListUpdates(transaction, update, cancellationToken);
                await SaveCommonGroupListsAsync(transaction, commonGroupLists, cancellationToken).ConfigureAwait(false);
                var commonGroupListIds = commonGroupLists.ToDictionary(g => g.CommonKey, g => g.CommonId);
                update.CreateGroupLists.Concat(update.UpdateGroupLists).Each(g => g.CommonId = commonGroupListIds[new ActivityReportCommonKey(g)]);

                // Writes the update's entity rows with the common ids assigned above and returns
                // the stored report and its id. The row changes below use that reportId rather
                // than storedReportId.
                var sqlReport = await new SqlReportDatabaseHelper(transaction, _reportingDatabase, _entityDatabaseProvider, ReportName, update, _entityReportCache)
                    .UpdateAsync(cancellationToken).ConfigureAwait(false);
                var reportId = sqlReport.ReportId;

                // Only groups that were stored and now map to another common id move. A changed
                // report group type moves their times across types, and otherwise they move
                // between common ids of the same type. Example: stored common id 5 with type A and
                // new common id 9 with type A moves times from 5 to 9 and rewrites CommonGroupId
                // to 9 on the report's activities with that GroupId.
                foreach (var group in update.UpdateGroups.Where(g => storedGroups.ContainsKey(g.GroupId) && storedGroups[g.GroupId].Item1 != g.CommonId))
                {
                    var stored = storedGroups[group.GroupId];
                    // stored.Item1 is never null here, because ReadStoredCommonIds skips rows
                    // whose common id column is null.
                    if (stored.Item2 != group.ReportGroupType)
                        await MoveGroupTimesToNewGroupTypeAsync(transaction, reportId, stored.Item2, stored.Item1.Value, group.ReportGroupType, group.CommonId.Value, cancellationToken).ConfigureAwait(false);
                    else
                        await MoveGroupTimesToNewCommonGroupAsync(transaction, reportId, group.ReportGroupType, stored.Item1.Value, group.CommonId.Value, cancellationToken).ConfigureAwait(false);
                    await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupIdsSql(), new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("GroupId", group.GroupId),
                        DbQueryParameter.Create("CommonGroupId", group.CommonId)
                    }, cancellationToken).ConfigureAwait(false);
                }

                // Group lists move their times only when the common id changed, but activity names
                // and billable flags are rewritten for every stored group list in the update.
                foreach (var groupList in update.UpdateGroupLists.Where(g => storedGroupLists.ContainsKey(g.GroupListId)))
                {
                    var stored = storedGroupLists[groupList.GroupListId];
                    if (stored.Item1 != groupList.CommonId)
                    {
                        // The group list's current ReportGroupType is used for the move, not a
                        // stored one.
                        await MoveGroupTimesToNewCommonGroupAsync(transaction, reportId, groupList.ReportGroupType, stored.Item1.Value, groupList.CommonId.Value, cancellationToken).ConfigureAwait(false);
                        await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityCommonGroupListIdsSql(), new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                            DbQueryParameter.Create("CommonGroupListId", groupList.CommonId)
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivityNamesSql(), new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                        DbQueryParameter.Create("Name", groupList.Name),
                        DbQueryParameter.Create("IsBillable", groupList.IsBillable)
                    }, cancellationToken).ConfigureAwait(false);
                }

                // Activity rows come next, then the group, group list and hourly time deltas, all
                // under the final reportId.
                await UpdateActivitiesAsync(transaction, reportId, update.EntityCache, activityUpdate, cancellationToken).ConfigureAwait(false);
                await UpdateGroupTimesAsync(transaction, reportId, activityUpdate, cancellationToken).ConfigureAwait(false);
                await UpdateGroupListTimesAsync(transaction, reportId, activityUpdate, cancellationToken).ConfigureAwait(false);
                await UpdateActivityTimesByHourAsync(transaction, reportId, activityUpdate.ActivityTimeTableDeltas, cancellationToken).ConfigureAwait(false);

                // The cache learns of common groups only after commit. An exception before this
                // disposes the transaction uncommitted and leaves the cache as it was.
                transaction.Commit();
                commonGroups.Each(g => _activityReportCache.UpdateCommonGroup(Tenant, g));
                return sqlReport.Report;
            }
        }

        /// <summary>
        /// Deletes the report's rows, a batch at a time, and then the report itself, which must
        /// still have the given timestamp. A report already gone is left so.
        /// </summary>
        public async Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.DeleteReport"))
            {
                using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Resolved inside the transaction. For an unknown key the method returns
                    // before any delete, and the transaction is disposed uncommitted, with no
                    // cache change, log entry or notification.
                    var reportId = (await _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(transaction, ReportName, new[] { timelinePublishKey }, cancellationToken).ConfigureAwait(false))
                        .Keys.Cast<int?>().SingleOrDefault();
                    if (reportId == null)
                        return;

                    // Seven fixed statements, plus one time statement for every rule in
                    // ActivityReportTimeTableRules.All and every report group type other than
                    // Unknown. Activities and hourly times are cleared before timelines, folders,
                    // groups and group lists.
                    var collectSqls = new[]
                        {
                            _activityDatabaseProvider.CollectActivityGarbageSql(),
                            _activityDatabaseProvider.CollectActivityByHourGarbageSql(),
                            _entityDatabaseProvider.CollectTimelineGarbageSql(),
                            _entityDatabaseProvider.CollectFolderGarbageSql(),
                            _entityDatabaseProvider.CollectGroupGarbageSql(),
                            _entityDatabaseProvider.CollectGroupListGarbageSql(),
                            _entityDatabaseProvider.CollectGroupListItemGarbageSql()
                        }
                        .Concat(from rule in ActivityReportTimeTableRules.All
                                from groupType in Enum.GetValues(typeof(ReportGroupType)).Cast<ReportGroupType>().Where(t => t != ReportGroupType.Unknown)
                                select _activityDatabaseProvider.CollectTimeGarbageSql(rule, (byte)groupType));
                    foreach (var sql in collectSqls)
                    {
                        // Each statement is repeated until it affects no row, so a statement that
                        // deletes only part of the rows per run still empties the report's rows.
                        while (await transaction.ExecuteNonQueryAsync(sql, new[] { DbQueryParameter.Create("ReportId", reportId.Value) }, cancellationToken).ConfigureAwait(false) > 0)
                        {
                        }
                    }

                    // The report row goes last, after its rows are gone, within the same
                    // transaction.
                    await _reportingDatabase.DeleteReportAsync(transaction, reportId.Value, timestamp, cancellationToken).ConfigureAwait(false);
                    transaction.Commit();
                }

                // Cache removal, the log entry and the notification all follow the commit, so none
                // of them announces a deletion that rolled back.
                _entityReportCache.Remove(timelinePublishKey);
                _logger.LogInformation("Report '{0}' of timeline '{1}' deleted.", ReportName, timelinePublishKey);
                _reportDeletedObserver.OnNext(new ReportDeleted(ReportName, timelinePublishKey));
            }
        }

        /// <summary>
        /// Removes the common groups and group lists that no report uses any more.
        /// </summary>
        public async Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The two counts are added so that one test covers both common groups and common
                // group lists.
                var deleted = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupGarbageSql(), cancellationToken).ConfigureAwait(false)
                              + await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.CollectCommonGroupListGarbageSql(), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                // EnableCache(true) is called only when at least one row was deleted.
                if (deleted > 0)
                    _activityReportCache.EnableCache(true);
            }
        }

        /// <summary>
        /// Reads full activities of several reports over [fromTime, toTime), with either bound open
        /// when null. Report ids go 100 at a time, and rows are grouped back to publish keys by
        /// column 0. With no known keys, Batch yields nothing and the empty dictionary is returned.
        /// </summary>
        public async Task<Dictionary<string, ActivityReportActivity[]>> GetActivitiesAsync(string[] timelinePublishKeys, DateTime? fromTime, DateTime? toTime, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                var result = new Dictionary<string, ActivityReportActivity[]>();
                foreach (var reportIdsBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                {
                    var parameters = reportIdsBatch.Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r)).ToArray();
                    // Passing null as the order leaves ordering to the provider's SQL;
                    // GetTimeParameters adds the hour-widened and exact bounds.
                    connection.EnumerateValues(_activityDatabaseProvider.GetActivitiesSql(parameters.Select(p => p.Name), fromTime, toTime, null),
                            parameters.Concat(GetTimeParameters(fromTime, toTime)).ToArray())
                        .Select(r => new { ReportId = r[0].AsInt32(), Activity = CreateActivity(r) })
                        .Where(r => (toTime == null || r.Activity.StartTime.DateTime < toTime) && (fromTime == null || r.Activity.EndTime.DateTime > fromTime))
                        .GroupBy(x => x.ReportId, x => x.Activity)
                        .Each(g => result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()));
                }
                return result;
            }
        }

        /// <summary>
        /// Looks activities up by id within one report, binding the ids as ActivityId0, ActivityId1
        /// and so on.
        /// </summary>
        public Task<ActivityReportActivity[]> GetActivitiesAsync(string timelinePublishKey, int[] activityIds, CancellationToken cancellationToken)
        {
            return GetReportActivitiesAsync(timelinePublishKey, activityIds, "ActivityId", _activityDatabaseProvider.GetActivitiesByIdsSql, cancellationToken);
        }

        /// <summary>
        /// Gives null when no row matches; SingleOrDefault throws if more than one row comes back.
        /// </summary>
        public async Task<ActivityReportActivity> GetActivityAsync(string timelinePublishKey, int activityId, CancellationToken cancellationToken)
        {
            return (await GetActivitiesAsync(timelinePublishKey, new[] { activityId }, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        /// <summary>
        /// The same lookup keyed by group id, with parameters GroupId0 upward.
        /// </summary>
        public Task<ActivityReportActivity[]> GetActivitiesByGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            return GetReportActivitiesAsync(timelinePublishKey, groupIds, "GroupId", _activityDatabaseProvider.GetActivitiesByGroupIdsSql, cancellationToken);
        }

        /// <summary>
        /// The same lookup keyed by group list id, with parameters GroupListId0 upward.
        /// </summary>
        public Task<ActivityReportActivity[]> GetActivitiesByGroupListIdsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            return GetReportActivitiesAsync(timelinePublishKey, groupListIds, "GroupListId", _activityDatabaseProvider.GetActivitiesByGroupListIdsSql, cancellationToken);
        }

        /// <summary>
        /// Group list ids of the report as the SQL returns them, with null values skipped. An
        /// unknown timeline gives an empty array.
        /// </summary>
        public async Task<int[]> GetUsedGroupListIdsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                return reportId == null
                    ? new int[0]
                    : connection.EnumerateValues(_activityDatabaseProvider.GetUsedGroupListIdsSql(), DbQueryParameter.Create("ReportId", reportId.Value))
                        .Where(r => r[0] != null).Select(r => r[0].AsInt32()).ToArray();
            }
        }

        /// <summary>
        /// Rows are report id, group list id, name, notes and change sequence. Rows with a null
        /// group list id are dropped, so a report without any has no entry. Report ids are not
        /// split into batches here.
        /// </summary>
        public async Task<Dictionary<string, RecentGroupListDbView[]>> GetLatestGroupListsAsync(string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                if (!timelinePublishKeyByReportId.Any())
                    return new Dictionary<string, RecentGroupListDbView[]>();
                var parameters = timelinePublishKeyByReportId.Keys.Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r)).ToArray();
                return connection.EnumerateValues(_activityDatabaseProvider.GetLatestGroupListSql(parameters.Select(p => p.Name)), parameters)
                    .Where(r => r[1] != null)
                    .GroupBy(r => r[0].AsInt32(), r => new RecentGroupListDbView
                    {
                        GroupListId = r[1].AsInt32(),
                        Name = r[2].AsString(),
                        Notes = r[3].AsString(),
                        ChangeSequence = r[4].AsInt32()
                    })
                    .ToDictionary(g => timelinePublishKeyByReportId[g.Key], g => g.ToArray());
            }
        }

        /// <summary>
        /// Merges the per-timeline intervals into one, from the earliest start to the latest end.
        /// It gives null when no timeline yields an interval. Example: 08:00 to 12:00 and 09:00 to
        /// 17:00 give 08:00 to 17:00.
        /// </summary>
        public async Task<Interval<DateTime>> GetFirstLastActiveTimeAsync(string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            var intervals = (await GetFirstLastActiveTimesAsync(timelinePublishKeys, null, false, cancellationToken).ConfigureAwait(false)).Values;
            return intervals.Any() ? Interval.Create(intervals.Min(i => i.Start), intervals.Max(i => i.End)) : null;
        }

        /// <summary>
        /// The first start and last end of each timeline's active activities; with tag common ids,
        /// of the activities with (or, inverse, without) those tag combinations.
        /// </summary>
        public async Task<Dictionary<string, Interval<DateTime>>> GetFirstLastActiveTimesAsync(string[] timelinePublishKeys, int[] tagCommonIds, bool inverse, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                if (!timelinePublishKeyByReportId.Any())
                    return new Dictionary<string, Interval<DateTime>>();
                var reportIdParameters = timelinePublishKeyByReportId.Keys.Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r)).ToArray();
                // A null tagCommonIds selects the plain first/last query. An empty array still
                // selects the tag query, with no CommonId parameters.
                var commonIdParameters = tagCommonIds?.Select((c, i) => DbQueryParameter.Create($"CommonId{i}", c)).ToArray();
                var sql = commonIdParameters == null
                    ? _activityDatabaseProvider.GetFirstLastActivitiesSql(reportIdParameters.Select(p => p.Name), true)
                    : _activityDatabaseProvider.GetFirstLastActivitiesFromTagsSql(reportIdParameters.Select(p => p.Name), commonIdParameters.Select(p => p.Name), inverse);
                // Tuple items are the report id and the interval; a report absent from the rows is
                // absent from the dictionary.
                return EnumerateFirstLastActivities(connection, sql, reportIdParameters.Concat(commonIdParameters ?? new DbQueryParameter[0]).ToArray())
                    .ToDictionary(t => timelinePublishKeyByReportId[t.Item1], t => t.Item2);
            }
        }

        /// <summary>
        /// The lookup runs in a transaction that is disposed without a commit, and the keys are
        /// materialised once into an array.
        /// </summary>
        public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                return GetCommonGroupIds(transaction, keys.ToArray(), cancellationToken).ToDictionary();
        }

        public async Task<Dictionary<ActivityReportCommonKey, int>> GetCommonGroupListIdsAsync(IEnumerable<ActivityReportCommonKey> keys, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                return GetCommonGroupListIds(transaction, keys.ToArray(), cancellationToken).ToDictionary();
        }

        /// <summary>
        /// Common groups for the given ids, materialised before the connection closes.
        /// </summary>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(int[] commonIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return EnumerateCommonGroups(connection, commonIds).ToArray();
        }

        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(int[] commonIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return EnumerateCommonGroupLists(connection, commonIds).ToArray();
        }

        /// <summary>
        /// The group lists whose key starts with startTags, ignoring case.
        /// </summary>
        public async Task<ActivityReportCommonGroupList[]> GetCommonGroupListsAsync(ReportGroupType reportGroupType, string startTags, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return GetCommonGroupLists(connection, reportGroupType, new[] { startTags });
        }

        /// <summary>
        /// Total seconds per timeline. Column 0 of each row is the report id, mapped back to its
        /// publish key, and column 1 holds the seconds. ToDictionary throws if one publish key
        /// appears in two rows.
        /// </summary>
        public async Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishKeysAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
        {
            return (await QueryTotalsAsync(timelinePublishKeys, hourQueryByTable,
                    (reportIds, hourQueries) => _activityDatabaseProvider.GetTotalSecondsByReportIdsSql(reportIds, commonIds, (byte)reportGroupType, hourQueries, daysOfWeek, hoursOfDay, shiftDayStart),
                    (r, publishKeyByReportId) => Tuple.Create(publishKeyByReportId[r[0].AsInt32()], r[1].AsInt32()), cancellationToken).ConfigureAwait(false))
                .ToDictionary(t => t.Item1, t => t.Item2);
        }

        /// <summary>
        /// The create function ignores the report-id map and reads the common id, the day and the
        /// seconds from columns 0 to 2.
        /// </summary>
        public Task<(int CommonId, Date Day, int TotalSeconds)[]> GetTotalSecondsByGroupDayAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
        {
            return QueryTotalsAsync(timelinePublishKeys, hourQueryByTable,
                (reportIds, hourQueries) => _activityDatabaseProvider.GetTotalSecondsByReportDaySql(reportIds, commonIds, (byte)reportGroupType, hourQueries, dateType, firstDayOfWeek, hoursOfDay, shiftDayStart),
                (r, _) => (r[0].AsInt32(), new Date(r[1].AsDateTime()), r[2].AsInt32()), cancellationToken);
        }

        /// <summary>
        /// Each row gives a report id, mapped to its publish key, a time cut down to its hour by
        /// StartHour, and the seconds.
        /// </summary>
        public Task<(string TimelinePublishKey, Hour Hour, int TotalSeconds)[]> GetTotalSecondsByTimelineHourAsync(string[] timelinePublishKeys, int[] commonIds, ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, CancellationToken cancellationToken)
        {
            return QueryTotalsAsync(timelinePublishKeys, hourQueryByTable,
                (reportIds, hourQueries) => _activityDatabaseProvider.GetTotalSecondsByReportHourSql(reportIds, commonIds, (byte)reportGroupType, hourQueries),
                (r, publishKeyByReportId) => (publishKeyByReportId[r[0].AsInt32()], r[1].AsDateTime().StartHour(), r[2].AsInt32()), cancellationToken);
        }

        /// <summary>
        /// Runs a total query over the timelines' reports and the hour ranges of the tables.
        /// </summary>
        private async Task<T[]> QueryTotalsAsync<T>(string[] timelinePublishKeys, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            Func<int[], Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>, string> getSql,
            Func<object[], Dictionary<int, string>, T> create, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                // Unknown timelines give an empty array without a query.
                if (!timelinePublishKeyByReportId.Any())
                    return new T[0];
                // Item1 holds the per-table parameter pairs the SQL builder uses, and Item2 the
                // parameters to bind. Report ids reach getSql as plain values and are not bound as
                // parameters.
                var hourQueries = GetHourQueryByTableWithParameters(hourQueryByTable);
                return connection.EnumerateValues(getSql(timelinePublishKeyByReportId.Keys.ToArray(), hourQueries.Item1), hourQueries.Item2)
                    .Select(r => create(r, timelinePublishKeyByReportId))
                    .ToArray();
            }
        }

        private async Task<ActivityReportActivity[]> GetReportActivitiesAsync(string timelinePublishKey, int[] ids, string parameterPrefix,
            Func<IEnumerable<string>, string> getSql, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                if (reportId == null)
                    return new ActivityReportActivity[0];
                // Ids are deduplicated and split into batches of SqlSettings.ParameterBatchSize.
                // Each batch runs its own query on the same connection, and the results are joined
                // in batch order.
                return ids.Distinct().Batch(SqlSettings.ParameterBatchSize)
                    .SelectMany(batch =>
                    {
                        var parameters = batch.Select((id, i) => DbQueryParameter.Create(parameterPrefix + i, id)).ToArray();
                        // Parameters are the prefix plus the batch index, for example GroupId0,
                        // with the one ReportId parameter appended to every batch.
                        return connection.EnumerateValues(getSql(parameters.Select(p => p.Name)), parameters.Append(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray())
                            .Select(CreateActivity).ToArray();
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// CommonId and ReportGroupType of the stored rows with the given ids; the CommonId is read
        /// from the given column.
        /// </summary>
        private Dictionary<int, Tuple<int?, byte>> ReadStoredCommonIds(IDatabaseTransaction transaction, int? reportId, IEnumerable<int> ids,
            Func<IEnumerable<string>, string> getSql, int commonIdColumn)
        {
            var result = new Dictionary<int, Tuple<int?, byte>>();
            // Without a stored report there is nothing to compare, so the map stays empty.
            if (reportId == null)
                return result;
            foreach (var batch in ids.Distinct().Batch(SqlSettings.ParameterBatchSize))
            {
                var parameters = batch.Select((id, i) => DbQueryParameter.Create("Id" + i, id)).ToArray();
                // Column 0 is the row's id and column 1 its report group type byte. Rows with a
                // null common id are skipped, so every stored Item1 has a value.
                transaction.EnumerateValues(getSql(parameters.Select(p => p.Name)), parameters.Append(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray())
                    .Where(r => r[commonIdColumn] != null)
                    .Each(r => result[r[0].AsInt32()] = Tuple.Create(r[commonIdColumn].AsNullableInt32(), r[1].AsByte()));
            }
            return result;
        }

        /// <summary>
        /// New common groups get the next ids of the common id sequence and are inserted; stored
        /// ones take the latest name, colour and icons.
        /// </summary>
        private async Task SaveCommonGroupsAsync(IDatabaseTransaction transaction, ActivityReportCommonGroup[] commonGroups, CancellationToken cancellationToken)
        {
            // A CommonId of 0 marks a group never stored. Each such group gets its own next
            // sequence value, one call per group.
            var created = commonGroups.Where(g => g.CommonId == 0).ToArray();
            foreach (var group in created)
                group.CommonId = await _sequence.GetNextValueAsync(transaction, "ActivityReport/CommonGroupId", 1, false, cancellationToken).ConfigureAwait(false);

            // Inserted values follow the common group table's column order, ending with the key
            // upper-cased by ToUpperKey.
            await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupTable,
                created.Select(g => DbRow.Create(g.CommonId, g.CommonKey.ReportGroupType, g.CommonKey.KeyHash, g.GroupType, g.Key, g.Name,
                    g.Color, g.Icon16, g.Icon32, g.IsBillable, g.Key.ToUpperKey())).ToArray(), cancellationToken).ConfigureAwait(false);

            // Each stored group becomes one update statement whose parameter names carry the
            // group's index, for example Name0 and Name1. That lets all of them run in one
            // ExecuteNonQueryAsync call without the names clashing.
            await transaction.ExecuteNonQueryAsync(commonGroups.Except(created).Select((g, i) => DbQuery.Create(_activityDatabaseProvider.UpdateCommonGroupSql(i),
                DbQueryParameter.Create("CommonId" + i, g.CommonId),
                DbQueryParameter.Create("ReportGroupType" + i, g.CommonKey.ReportGroupType),
                DbQueryParameter.Create("KeyHash" + i, g.CommonKey.KeyHash),
                DbQueryParameter.Create("GroupType" + i, g.GroupType),
                DbQueryParameter.Create("Key" + i, g.Key),
                DbQueryParameter.Create("Name" + i, g.Name),
                DbQueryParameter.Create("Color" + i, g.Color),
                DbQueryParameter.Create("Icon16" + i, g.Icon16),
                DbQueryParameter.Create("Icon32" + i, g.Icon32),
                DbQueryParameter.Create("IsBillable" + i, g.IsBillable),
                DbQueryParameter.Create("UpperKey" + i, g.Key.ToUpperKey()))), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Works like SaveCommonGroupsAsync with the group list sequence and columns, but each
        /// stored group list is updated by its own statement.
        /// </summary>
        private async Task SaveCommonGroupListsAsync(IDatabaseTransaction transaction, ActivityReportCommonGroupList[] commonGroupLists, CancellationToken cancellationToken)
        {
            var created = commonGroupLists.Where(g => g.CommonId == 0).ToArray();
            foreach (var groupList in created)
                groupList.CommonId = await _sequence.GetNextValueAsync(transaction, "ActivityReport/CommonGroupListId", 1, false, cancellationToken).ConfigureAwait(false);

            await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupListTable,
                created.Select(g => DbRow.Create(g.CommonId, g.CommonKey.ReportGroupType, g.CommonKey.KeyHash, g.Key, g.Name,
                    g.Color, g.IsBillable, g.Key.ToUpperKey())).ToArray(), cancellationToken).ConfigureAwait(false);

            foreach (var groupList in commonGroupLists.Except(created))
            {
                await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateCommonGroupListSql(), new[]
                {
                    DbQueryParameter.Create("CommonId", groupList.CommonId),
                    DbQueryParameter.Create("ReportGroupType", groupList.CommonKey.ReportGroupType),
                    DbQueryParameter.Create("KeyHash", groupList.CommonKey.KeyHash),
                    DbQueryParameter.Create("Key", groupList.Key),
                    DbQueryParameter.Create("Name", groupList.Name),
                    DbQueryParameter.Create("Color", groupList.Color),
                    DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                    DbQueryParameter.Create("UpperKey", groupList.Key.ToUpperKey())
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task UpdateActivitiesAsync(IDatabaseTransaction transaction, int reportId, EntityCache entityCache, ActivityReportUpdate update, CancellationToken cancellationToken)
        {
            // Common ids are copied from the entity cache onto every created and updated activity
            // before any row is written. A group or group list id missing from the cache makes the
            // indexer throw.
            foreach (var activity in update.CreateActivities.Concat(update.UpdateActivities))
            {
                activity.CommonGroupId = activity.GroupId == null ? null : entityCache.GroupCache[activity.GroupId.Value].CommonId;
                activity.CommonGroupListId = activity.GroupListId == null ? null : entityCache.GroupListCache[activity.GroupListId.Value].CommonId;
            }

            foreach (var activityId in update.DeleteActivityIds)
            {
                // Each delete must remove exactly one row. Zero or several rows throw
                // DBConcurrencyException, and the uncommitted transaction loses the whole update.
                if (await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.DeleteActivitySql(),
                        new[] { DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("ActivityId", activityId) }, cancellationToken).ConfigureAwait(false) != 1)
                    throw new DBConcurrencyException();
            }

            foreach (var activity in update.UpdateActivities)
            {
                var values = GetActivityValues(reportId, activity);
                // Parameters pair each column of the activity table with the value at the same
                // index in GetActivityValues, so the two orders must stay equal.
                if (await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateActivitySql(),
                        _activityDatabaseProvider.ActivityTable.Columns.Select((c, i) => new DbQueryParameter(c.Name, values[i], c.Type)).ToArray(), cancellationToken).ConfigureAwait(false) != 1)
                    throw new DBConcurrencyException();
            }

            // New activities are inserted last, after the deletes and updates.
            await transaction.InsertRowsAsync(_activityDatabaseProvider.ActivityTable,
                update.CreateActivities.Select(a => DbRow.Create(GetActivityValues(reportId, a))).ToArray(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The activity's values in the column order of the activity table.
        /// </summary>
        private static object[] GetActivityValues(int reportId, ActivityReportActivity a)
        {
            // CreateActivity reads the same positions back, from ActivityId at index 1 to the JSON
            // of Other at index 18. Index 0, the report id, is read by the callers that group
            // rows.
            return new object[]
            {
                reportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable,
                a.StartTime.DateTime, a.StartTime.UtcDateTime, a.EndTime.DateTime, a.EndTime.UtcDateTime, a.Notes, a.RelatedActivityId, a.SourceId,
                a.CurrentChangeId.Sequence, a.CurrentChangeId.RandomValue, JsonConvert.SerializeObject(a.Other, JsonSettings.Default)
            };
        }

        private static IEnumerable<DbQueryParameter> GetTimeParameters(DateTime? fromTime, DateTime? toTime)
        {
            // The same four parameters the batched methods build inline: bounds widened to whole
            // hours, then the exact bounds, with null bounds binding nulls.
            yield return DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime);
            yield return DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime);
            yield return DbQueryParameter.Create("FromTime", fromTime);
            yield return DbQueryParameter.Create("ToTime", toTime);
        }

        private static ActivityReportActivity CreateActivity(object[] r)
        {
            // A null Other column is deserialized from {} into an empty ExpandoObject.
            return new ActivityReportActivity
            {
                ActivityId = r[1].AsInt32(),
                Name = r[2].AsString(),
                GroupId = r[3].AsNullableInt32(),
                CommonGroupId = r[4].AsNullableInt32(),
                GroupListId = r[5].AsNullableInt32(),
                CommonGroupListId = r[6].AsNullableInt32(),
                IsActive = r[7].AsNullableBoolean(),
                IsBillable = r[8].AsNullableBoolean(),
                StartTime = ToDateTimeOffset(r[9], r[10]),
                EndTime = ToDateTimeOffset(r[11], r[12]),
                Notes = r[13].AsString(),
                RelatedActivityId = r[14].AsNullableInt32(),
                SourceId = r[15].AsString(),
                CurrentChangeId = new RandomSequence(r[16].AsInt32(), r[17].AsInt32()),
                Other = JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(r[18].AsString() ?? "{}", JsonSettings.Default)
            };
        }

        private static ActivityReportActivityTime CreateActivityTime(object[] r)
        {
            // A shorter row: columns 1 to 7 hold the group, the common group, the active flag and
            // the local and UTC values of start and end.
            return new ActivityReportActivityTime
            {
                GroupId = r[1].AsNullableInt32(),
                CommonGroupId = r[2].AsNullableInt32(),
                IsActive = r[3].AsNullableBoolean(),
                StartTime = ToDateTimeOffset(r[4], r[5]),
                EndTime = ToDateTimeOffset(r[6], r[7])
            };
        }

        private static ActiveTimeActivity CreateActiveTimeActivity(object[] r)
        {
            // The times stay local without an offset, and column 0 is left to the caller.
            return new ActiveTimeActivity
            {
                Name = r[1].AsString(),
                GroupListId = r[2].AsNullableInt32(),
                IsActive = r[3].AsNullableBoolean(),
                StartTime = ToLocalDateTime(r[4]),
                EndTime = ToLocalDateTime(r[5])
            };
        }

        private static ActivityReportActivityWithTimelinePublishKey CreateActivityWithTimelinePublishKey(object[] r, Dictionary<int, string> timelinePublishKeyByReportId)
        {
            // Throws if the row's report id is not in the map.
            return new ActivityReportActivityWithTimelinePublishKey
            {
                TimelinePublishKey = timelinePublishKeyByReportId[r[0].AsInt32()],
                ActivityReportActivity = CreateActivity(r)
            };
        }

        /// <summary>
        /// Unspecified kind lets the value serve as the base of a DateTimeOffset with any offset
        /// and keeps the stored clock time unchanged.
        /// </summary>
        private static DateTime ToLocalDateTime(object value) => DateTime.SpecifyKind(value.AsDateTime(), DateTimeKind.Unspecified);

        /// <summary>
        /// The local time with the offset the stored UTC time implies.
        /// </summary>
        private static DateTimeOffset ToDateTimeOffset(object localTime, object utcTime)
        {
            var local = ToLocalDateTime(localTime);
            // The offset is local minus UTC; for example, local 10:00 with UTC 08:00 gives 10:00
            // +02:00. DateTimeOffset throws if the difference is not a whole number of minutes or
            // exceeds 14 hours.
            return new DateTimeOffset(local, local - ToLocalDateTime(utcTime));
        }
    }
}
