/*
 * Reads activities of activity reports from SQL. Each public method first resolves timeline
 * publish keys to report ids, then binds the report ids and the time bounds as parameters of SQL
 * built by the activity provider. Result rows are mapped to activity objects, and where a time
 * range is given only activities overlapping it are kept. The multi-report reads query 100 report
 * ids at a time and group rows back to publish keys through column 0. The two Enumerate methods
 * stream rows to a callback in batches while holding a long-running-query lock. The two private
 * helpers serve the update and first/last queries elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Returns the report's activities picked by the provider's last-created query, with count
        /// bound as ActivityCount. An unknown timeline gives an empty array. Rows keep the order
        /// the query returns them in.
        /// </summary>
        public async Task<ActivityReportActivity[]> GetLastCreatedActivitiesAsync(
            string timelinePublishKey,
            int count,
            CancellationToken cancellationToken)
        {
            // The outer profiler scope times the whole call, and the inner one times only the SQL
            // read.
            using (Profiler.Task("SqlActivityReportDatabase.GetLastCreatedActivities"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);
                    var result = new List<ActivityReportActivity>();

                    // With no report for this publish key there is nothing to query.
                    if (reportId == null)
                        return new ActivityReportActivity[0];

                    using (Profiler.Task("GetLastCreatedActivitiesSql"))
                    {
                        // Each forces the enumeration, so every row is read into the list while
                        // the connection is still open.
                        connection.EnumerateValues(_activityDatabaseProvider.GetLastCreatedActivitiesSql(),
                                DbQueryParameter.Create("ReportId", reportId),
                                DbQueryParameter.Create("ActivityCount", count))
                            .Select(CreateActivity)
                            .Each(g =>
                            {
                                result.Add(g);
                            });
                    }

                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns, for each timeline that has a report, the activity times overlapping [fromTime,
        /// toTime). A null bound leaves that side open. Timelines without a report, or without a
        /// matching activity, get no entry in the dictionary.
        /// </summary>
        public async Task<Dictionary<string, ActivityReportActivityTime[]>> GetActivityTimesAsync(
            string[] timelinePublishKeys, 
            DateTime? fromTime, 
            DateTime? toTime, 
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActivities"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                        connection,
                        timelinePublishKeys,
                        cancellationToken).ConfigureAwait(false);

                    var result = new Dictionary<string, ActivityReportActivityTime[]>();

                    // None of the keys has a report, so the empty dictionary is returned without a
                    // query.
                    if (!timelinePublishKeyByReportId.Any())
                        return result;

                    // At most 100 report ids go into one statement. Parameters are named ReportId0
                    // to ReportId99 within each batch, and the SQL text is built from those names.
                    // Each report id falls into exactly one batch, so its group is added to result
                    // once.
                    foreach (var reportIdsBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                    {
                        var parameters = reportIdsBatch.Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r)).ToArray();

                        using (Profiler.Task("GetActivitiesSql"))
                        {
                            // FromHour and ToHour widen the bounds to whole hours through
                            // StartHour and EndHour, while FromTime and ToTime carry the exact
                            // bounds; a null bound binds a null value. Column 0 of each row is the
                            // report id, and CreateActivityTime reads the rest.
                            connection.EnumerateValues(_activityDatabaseProvider.GetActivityTimesSql(
                                    parameters.Select(p => p.Name),
                                    fromTime,
                                    toTime),
                                    parameters
                                        .AppendItem(new []
                                        {
                                            DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime)
                                        })
                                        .AppendItem(new []
                                        {
                                            DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime)
                                        })
                                        .AppendItem(new []
                                        {
                                            DbQueryParameter.Create("FromTime", fromTime)
                                        })
                                        .AppendItem(new []
                                        {
                                            DbQueryParameter.Create("ToTime", toTime)
                                        })
                                        .ToArray())
                    
                                .Select(r => new {ReportId = r[0].AsInt32(), Activity = CreateActivityTime(r) })
                                .Where(r =>
                                {
                                    // Activity should start before query interval end
                                    if (toTime != null && r.Activity.StartTime.DateTime >= toTime)
                                        return false;

                                    // But also end after query interval beginning
                                    if (fromTime != null)
                                        return r.Activity.EndTime.DateTime > fromTime;

                                    // Example: for a query from 10:00 to 11:00, an activity from
                                    // 09:30 to 10:00 fails the end test and is dropped, one from
                                    // 10:59 to 12:00 is kept, and one starting at 11:00 is dropped
                                    // by the start test.
                                    return true;
                                })
                                .GroupBy(x => x.ReportId, x => x.Activity)
                                .Each(g =>
                                {
                                    // The group's report id is turned back into its publish key,
                                    // and the activities keep row order within the group.
                                    result.Add(
                                        timelinePublishKeyByReportId[g.Key],
                                        g.ToArray());
                                });
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Works like GetActivityTimesAsync, but both bounds are required. Rows become
        /// ActiveTimeActivity objects whose times are local DateTimes without an offset, so the
        /// overlap test compares them directly with fromTime and toTime.
        /// </summary>
        public async Task<Dictionary<string, ActiveTimeActivity[]>> GetActiveTimeActivitiesAsync(
            string[] timelinePublishKeys,
            DateTime fromTime,
            DateTime toTime,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetActiveTimeActivities"))
            {
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var timelinePublishKeyByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                        connection, 
                        timelinePublishKeys, 
                        cancellationToken).ConfigureAwait(false);

                    var result = new Dictionary<string, ActiveTimeActivity[]>();

                    if (!timelinePublishKeyByReportId.Any())
                        return result;

                    foreach (var reportIdsBatch in timelinePublishKeyByReportId.Keys.Batch(100))
                    {
                        var reportIdParameters = reportIdsBatch.Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r)).ToArray();

                        using (Profiler.Task("GetActiveTimeActivitiesSql"))
                        {
                            connection.EnumerateValues(
                                    _activityDatabaseProvider.GetActiveTimeActivitiesSql(
                                        reportIdParameters.Select(p => p.Name),
                                        fromTime,
                                        toTime),
                                    reportIdParameters
                                        .AppendItem(new[]
                                        {
                                            DbQueryParameter.Create("FromHour", fromTime.StartHour().StartDateTime)
                                        })
                                        .AppendItem(new[]
                                        {
                                            DbQueryParameter.Create("ToHour", toTime.EndHour().EndDateTime)
                                        })
                                        .AppendItem(new[]
                                        {
                                            DbQueryParameter.Create("FromTime", fromTime)
                                        })
                                        .AppendItem(new[]
                                        {
                                            DbQueryParameter.Create("ToTime", toTime)
                                        })
                                        .ToArray())
                                .Select(r => new {ReportId = r[0].AsInt32(), Activity = CreateActiveTimeActivity(r)})
                                .Where(r => r.Activity.StartTime < toTime && r.Activity.EndTime > fromTime)
                                .GroupBy(x => x.ReportId, x => x.Activity)
                                .Each(g => { result.Add(timelinePublishKeyByReportId[g.Key], g.ToArray()); });
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Streams one report's activities to onBatchReady, batchSize rows at a time, in the order
        /// chosen by orderAscending, keeping only those overlapping the bounds. An unknown timeline
        /// returns without calling the callback. A batch can shrink after filtering, even to an
        /// empty array, and is still passed on.
        /// </summary>
        public async Task EnumerateActivitiesAsync(
            string timelinePublishKey, 
            DateTime? fromTime, 
            DateTime? toTime, 
            int batchSize,
            Func<IReadOnlyList<ActivityReportActivity>, CancellationToken, Task> onBatchReady, 
            bool orderAscending, 
            CancellationToken cancellationToken)
        {
            // The long-running-query lock is awaited with a 10-second argument before the
            // connection opens. Both the lock and the connection are released only after the last
            // callback returns, so a slow callback keeps them held.
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync"))
            using (await _database.LockForLongRunningQueryAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesAsync (CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reportId = await GetReportIdAsync(connection, timelinePublishKey, cancellationToken).ConfigureAwait(false);

                if (reportId == null)
                    return;

                var parameters = new[]
                {
                    DbQueryParameter.Create("ReportId", reportId),
                };
                
                // The builder takes parameter names, so the same SQL builder serves single-report
                // and multi-report reads.
                var getActivitiesSql = _activityDatabaseProvider.GetActivitiesSql(
                    parameters.Select(p => p.Name),
                    fromTime, 
                    toTime, 
                    orderAscending);

                var reportsQueryParameters = parameters
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("FromTime", fromTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("ToTime", toTime)
                    })
                    .ToArray(); 
                
                // Each raw batch is mapped with CreateActivity and filtered, and the lambda hands
                // the callback's task back to EnumerateValuesAsync.
                await connection.EnumerateValuesAsync(
                    getActivitiesSql,
                    reportsQueryParameters,
                    batchSize,
                    (batch, ct) => onBatchReady(batch
                            .Select(CreateActivity)
                            .Where(r =>
                            {
                                // Activity should start before query interval end
                                if (toTime != null && r.StartTime.DateTime >= toTime)
                                    return false;

                                // But also end after query interval beginning
                                if (fromTime != null)
                                    return r.EndTime.DateTime > fromTime;

                                return true;
                            })
                            .ToArray(),
                        ct),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Streams the activities of several timelines through one query, tagging each with its
        /// publish key through CreateActivityWithTimelinePublishKey. Report ids are not split into
        /// batches here, so more than 100 reports is rejected.
        /// </summary>
        public async Task EnumerateActivitiesWithTimelinePublishKeyAsync(
            string[] timelinePublishKeys,
            DateTime? fromTime, 
            DateTime? toTime, 
            int batchSize,
            Func<IReadOnlyList<ActivityReportActivityWithTimelinePublishKey>, CancellationToken, Task> onBatchReady, 
            bool orderAscending, 
            CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync"))
            using (await _database.LockForLongRunningQueryAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false))
            using (Profiler.Task("SqlActivityReportDatabase.EnumerateActivitiesWithTimelinePublishKeyAsync (CommitLockAcquired)"))
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var timelinePublishKeysByReportId = await GetTimelinePublishKeysByReportIdsAsync(
                    connection,
                    timelinePublishKeys,
                    cancellationToken).ConfigureAwait(false);

                // The limit counts only timelines that have a report and is checked after the
                // lookup, so unknown keys don't count toward it.
                if(timelinePublishKeysByReportId.Count > 100)
                    throw new ArgumentException("Could not enumerate activities for more than 100 timelines.");
                
                if (!timelinePublishKeysByReportId.Any())
                    return;

                // All report ids go into one parameter list, ReportId0 upward, ending at
                // ReportId99 at most after the check above.
                var reportIdParameters = timelinePublishKeysByReportId
                    .Keys
                    .Select((r, i) => DbQueryParameter.Create($"ReportId{i}", r))
                    .ToArray();

                var getActivitiesSql = _activityDatabaseProvider.GetActivitiesSql(
                    reportIdParameters.Select(p => p.Name),
                    fromTime, 
                    toTime, 
                    orderAscending);

                var reportsQueryParameters = reportIdParameters
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("FromHour", fromTime?.StartHour().StartDateTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("ToHour", toTime?.EndHour().EndDateTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("FromTime", fromTime)
                    })
                    .AppendItem(new[]
                    {
                        DbQueryParameter.Create("ToTime", toTime)
                    })
                    .ToArray(); 
                
                // Rows carry the report id in column 0, which picks the publish key. A report id
                // missing from the map would make the dictionary indexer throw.
                await connection.EnumerateValuesAsync(
                    getActivitiesSql,
                    reportsQueryParameters,
                    batchSize,
                    (batch, ct) => onBatchReady(
                            batch
                                .Select(r => CreateActivityWithTimelinePublishKey(r, timelinePublishKeysByReportId))
                                .Where(r =>
                                {
                                    // Activity should start before query interval end
                                    if (toTime != null && r.StartTime.DateTime >= toTime)
                                        return false;

                                    // But also end after query interval beginning
                                    if (fromTime != null)
                                        return r.EndTime.DateTime > fromTime;

                                    return true;
                                })
                                .ToArray(),
                            ct),
                    cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Advances the sequence named GroupReport/CommonGroupLock by one inside the caller's
        /// transaction and discards the value. UpdateReportAsync calls it before it reads stored
        /// common ids or creates common groups.
        /// </summary>
        private async Task LockCommonGroupsAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _sequence.GetNextValueAsync(transaction, "GroupReport/CommonGroupLock", 1, false, cancellationToken).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Maps the rows of a first/last query: column 0 is the report id, and columns 1 and 2 are
        /// the interval's start and end. The array is materialised here, while the connection is
        /// open.
        /// </summary>
        private Tuple<int, Interval<DateTime>>[] EnumerateFirstLastActivities(
            IDatabaseConnection connection,
            string getFirstLastActivitiesSql,
            DbQueryParameter[] reportIdParameters)
        {
            return connection.EnumerateValues(getFirstLastActivitiesSql, reportIdParameters)
                .Select(r => Tuple.Create(r[0].AsInt32(), new Interval<DateTime>(r[1].AsDateTime(), r[2].AsDateTime()))).ToArray();
        }
    }
}
