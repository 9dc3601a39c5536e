/*
 * Reads activity report time totals and common groups for the current Tenant from a SQL database,
 * using SQL built by _activityDatabaseProvider. The public methods open their own connection and
 * resolve timeline publish keys to report ids. They then query those report ids in fixed-size
 * batches and merge the per-batch rows or totals in memory. Hour-range filters arrive as a
 * per-table dictionary; GetHourQueryByTableWithParameters turns them into named from/to
 * parameters, handing the dictionary form to the SQL builder and the flat list to the command.
 * Common groups are read through _activityReportCache first, and only cache misses reach the
 * database.
 */
using Finkit.ManicTime.Shared.Profiling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.ReportQueries;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        /// <summary>
        /// Returns one group per distinct key hash, taking cached entries first and loading the
        /// rest from the database, then storing the loaded ones in the cache for the tenant. A null
        /// keys throws before any cache or database access. Keys found in neither the cache nor the
        /// database are absent from the result, so it can be shorter than the input.
        /// </summary>
        public async Task<ActivityReportCommonGroup[]> GetCommonGroupsAsync(ReportGroupType groupType,
            IEnumerable<string> keys, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetCommonGroups (groupType)"))
            {
                if (keys == null)
                {
                    throw new ArgumentNullException(nameof(keys));
                }

                // A cache miss for a key that occurs more than once in the input is added here
                // once per occurrence.
                var notCachedKeyHashes = new List<string>();
                var groups = new Dictionary<string, ActivityReportCommonGroup>();

                foreach (var keyHash in keys.Select(ReportHelper.CreateKeyHash))
                {
                    var group = _activityReportCache.GetCommonGroupByKeyHash(Tenant, keyHash);
                    if (group == null)
                    {
                        notCachedKeyHashes.Add(keyHash);
                    }
                    else
                    {
                        // Two input keys that hash alike and are both cached map to the same
                        // entry.
                        groups[keyHash] = group;
                    }
                }

                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The query results are materialized with ToArray before the loop, so reading
                    // finishes before any cache update starts.
                    EnumerableHelper.Each(EnumerateCommonGroups(connection, groupType, notCachedKeyHashes).ToArray(),
                        @group =>
                        {
                            // Skips a group whose hash is already present, so repeated rows
                            // neither replace an earlier group nor make Dictionary.Add throw.
                            if (groups.ContainsKey(@group.CommonKey.KeyHash)) return;
                            groups.Add(@group.CommonKey.KeyHash, @group);
                            _activityReportCache.UpdateCommonGroup(Tenant, @group);
                        });
                    return groups.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns one QueryTimeRow per SQL result row across all report ids of the given publish
        /// keys, filtered by common ids, date range, hours and days, and shaped by returnColumn.
        /// Rows from different batches are appended, not merged, so the same grouping value can
        /// appear once per batch.
        /// </summary>
        public async Task<QueryTimeRow[]> GetQueryTimesAsync(string[] timelinePublishKeys, int[] commonIds,
            Date fromDate,
            Date toDate, int[] hoursOfDay, DayOfWeek[] daysOfWeek, int shiftDayStart,
            QueryTimeColumn returnColumn, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetQueryTimes"))
            {
                var rows = new List<QueryTimeRow>();
                // An empty commonIds array yields no rows, while a null commonIds skips this check
                // and is passed to the SQL builder as is.
                if (!timelinePublishKeys.Any() || commonIds?.Length == 0)
                {
                    return new QueryTimeRow[0];
                }
                // Per-hour detail is requested only when results must be split by day of week,
                // hour of day or date. For example, a Date column or a Monday-only filter sets it,
                // while all seven days with a TimelinePublishKey column leave it false.
                var needsHourDetail = !daysOfWeek.IsAllDaysOfWeek() || returnColumn is QueryTimeColumn.HourOfDay ||
                                      returnColumn is QueryTimeColumn.Date;

                var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(fromDate, toDate,
                    needsHourDetail, shiftDayStart);
                var selectAndGroupByColumns = GetSelectAndGroupByColumns(returnColumn);

                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Maps report id to publish key; its keys drive the batches below and its
                    // values name each row when returnColumn is TimelinePublishKey.
                    var timelinePublishKeyByReportId =
                        await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken)
                            .ConfigureAwait(false);
                    var createQueryTimeRow = GetCreateQueryTimeRowFunc(returnColumn,
                        id => timelinePublishKeyByReportId[id]);
                    // Built once and reused for every batch, since parameter names and values
                    // depend only on hourQueryByTable.
                    var dbParameters = GetHourQueryByTableWithParameters(hourQueryByTable);

                    // Report ids are queried 100 at a time; with 250 ids this runs three queries
                    // of 100, 100 and 50.
                    foreach (var timelinePublishKeyReportIds in timelinePublishKeyByReportId.Keys.Batch(100))
                    {
                        using (Profiler.Task("GetQueryTimesSql"))
                        {
                            var sql = _activityDatabaseProvider.GetQueryTimesSql(timelinePublishKeyReportIds,
                                selectAndGroupByColumns.Item1, selectAndGroupByColumns.Item2, dbParameters.Item1,
                                commonIds, hoursOfDay, daysOfWeek, shiftDayStart);
                            connection.EnumerateValues(sql, dbParameters.Item2).Each(r => { rows.Add(createQueryTimeRow(r)); });
                        }
                    }

                    return rows.ToArray();
                }
            }
        }
        
        /// <summary>
        /// Loads common group lists whose key starts with any of keyStarts, using the user-specific
        /// list SQL when Tenant has a UserId and the general list SQL otherwise.
        /// </summary>
        private ActivityReportCommonGroupList[] GetCommonGroupLists(IDatabaseQueryable queryable,
            ReportGroupType reportGroupType, string[] keyStarts)
        {
            // Each start becomes a parameter named by its position (KeyStart0, KeyStart1 and so
            // on), holding its ToUpperKey form followed by % so it acts as a prefix pattern.
            var keyStartParameters = keyStarts
                .Select((ks, i) =>
                    DbQueryParameter.Create($"KeyStart{i}", (ks.ToUpperKey() + "%")))
                .ToArray();

            var sql = Tenant?.UserId == null
                ? _activityDatabaseProvider.GetCommonGroupListSql(keyStartParameters.Select(p => p.Name))
                : _activityDatabaseProvider.GetUserCommonGroupListSql(keyStartParameters.Select(p => p.Name));

            // Rows are rechecked in memory with a case-insensitive StartsWith against the original
            // keyStarts, so only keys that really begin with one of them are returned, whatever
            // the SQL matched.
            var rows = queryable
                .EnumerateValues(sql,
                    keyStartParameters.Concat(GetReportParameters()).AppendItem(DbQueryParameter.Create("ReportGroupType", (byte)reportGroupType))
                        .ToArray())
                .Select(ActivityReportCommonGroupList.Create)
                .Where(g => keyStarts.Any(keyStart =>
                    g.Key.StartsWith(keyStart, StringComparison.OrdinalIgnoreCase)))
                .ToArray();

            return rows;
        }

        /// <summary>
        /// Returns the extra select expression as Item1 and the group-by column name as Item2 for
        /// the query-time SQL.
        /// </summary>
        private Tuple<string, string> GetSelectAndGroupByColumns(QueryTimeColumn returnColumn)
        {
            if (returnColumn == null || returnColumn is QueryTimeColumn.TimelinePublishKey)
            {
                return new Tuple<string, string>(null, "ReportId");
            }
            var hourOfDayColumn = returnColumn as QueryTimeColumn.HourOfDay;
            if (hourOfDayColumn != null)
            {
                return Tuple.Create(_activityDatabaseProvider.GetHourOfDayColumnSql(hourOfDayColumn.ShiftDayStart), "Date");
            }
            var dateColumn = returnColumn as QueryTimeColumn.Date;
            if (dateColumn != null)
            {
                // The date expression is computed from the Hour column using the column's date
                // type, first day of week and day-start shift, and is given the alias Date, the
                // same name used as the group-by column.
                var dateSql = _activityDatabaseProvider.GetDateSql("Hour", dateColumn.DateType, dateColumn.FirstDayOfWeek, dateColumn.ShiftDayStart) + " Date";
                return Tuple.Create(dateSql, "Date");
            }
            throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(),
                "Unknown QueryTimeColumn type");
        }

        /// <summary>
        /// Builds the converter for each result row, which has to match the columns chosen for the
        /// same returnColumn. In every branch row[1] and row[0] fill the first two values, and
        /// row[2] carries the report id, hour of day or date depending on the column type.
        /// </summary>
        private Func<object[], QueryTimeRow> GetCreateQueryTimeRowFunc(QueryTimeColumn returnColumn,
            Func<int, string> getTimelinePublishKeyByReportId)
        {
            if (returnColumn == null)
            {
                return row =>
                    new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, null);
            }
            if (returnColumn is QueryTimeColumn.TimelinePublishKey)
            {
                // The report id in row[2] is translated back to its publish key through the
                // supplied lookup.
                return row =>
                    new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), getTimelinePublishKeyByReportId(row[2].AsInt32()), null, null);
            }
            if (returnColumn is QueryTimeColumn.HourOfDay)
            {
                return row =>
                    new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null,
                        row[2].AsInt32(), null);
            }
            if (returnColumn is QueryTimeColumn.Date)
            {
                return row =>
                    new QueryTimeRow(row[1].AsInt32(), row[0].AsInt32(), null, null, row[2].AsDateTime());
            }

            // Never reached for a null returnColumn, which returns earlier, so GetType is only
            // called on a non-null value.
            throw new ArgumentOutOfRangeException(nameof(returnColumn), returnColumn.GetType(),
                "Unknown QueryTimeColumn type");
        }
        
        /// <summary>
        /// Names one from and one to parameter per hour query, suffixed by table position and query
        /// position; a first table with two queries gives from0_0, to0_0, from0_1 and to0_1. A
        /// query with no From or To gets null in that slot, which stays in the per-table tuples
        /// passed to the SQL builder but is left out of the flat parameter list.
        /// </summary>
        private Tuple<Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]>, DbQueryParameter[]>
            GetHourQueryByTableWithParameters(
                Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable)
        {
            const string fromName = "from";
            const string toName = "to";

            var hourQueryParametersByTable = hourQueryByTable
                .Select((k, i) => new
                {
                    key = k.Key,
                    parameters = k.Value.Select((v, j) => Tuple.Create(
                        !v.From.HasValue
                            ? null
                            : DbQueryParameter.Create($"{fromName}{i}_{j}", v.From.Value.StartDateTime),
                        !v.To.HasValue ? null : DbQueryParameter.Create($"{toName}{i}_{j}", v.To.Value.StartDateTime)))
                })
                .ToDictionary(x => x.key, x => x.parameters.ToArray());
            
            // The flat list holds every non-null parameter in table-then-query order, ready to
            // send with the command.
            var queryParameters = hourQueryParametersByTable
                .SelectMany(x => x.Value.SelectMany(v => new[] {v.Item1, v.Item2})).Where(p => p != null).ToArray();
            
            return Tuple.Create(hourQueryParametersByTable, queryParameters);
        }

        /// <summary>
        /// Sums the seconds returned for each batch of 50 report ids and converts them to hours. A
        /// batch whose scalar is null counts as zero, and with no report ids the result is 0.
        /// </summary>
        public async Task<double> GetGroupTotalHoursAsync(string[] timelinePublishKeys,
            ReportGroupType reportGroupType,
            Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable, DayOfWeek[] daysOfWeek,
            int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetGroupTotalHours"))
            {
                long totalSeconds = 0;
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportIds = await GetReportIdsAsync(connection, timelinePublishKeys, cancellationToken)
                        .ConfigureAwait(false);
                    foreach (var reportIdBatch in reportIds.Batch(50))
                    {
                        // Rebuilt for each batch with identical names and values, since the input
                        // dictionary does not change inside the loop.
                        var hourQueryParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
                        using (Profiler.Task("GetTotalHoursSql"))
                        {
                            totalSeconds += (await connection.ExecuteScalarAsync(
                                _activityDatabaseProvider.GetTotalHoursSql(reportIdBatch, (byte)reportGroupType,
                                    hourQueryParameters.Item1, daysOfWeek, hoursOfDay, shiftDayStart), hourQueryParameters.Item2, cancellationToken))
                                .AsNullableInt64() ?? 0;
                        }
                    }
                }

                // Seconds become hours by dividing by 3600.0, so 5400 seconds gives 1.5.
                return totalSeconds / (60 * 60.0);
            }
        }
        
        /// <summary>
        /// Returns total hours per common id. When maxResultCount is given, the result is limited
        /// to that many ids with the most hours, and the limit is also passed to the SQL for each
        /// batch of 50 report ids.
        /// </summary>
        public async Task<Dictionary<int, double>> GetTopGroupsTotalHoursByKeyAsync(string[] timelinePublishKeys, ReportGroupType reportGroupType,
            int? maxResultCount, Dictionary<TableHourQueryKey, TableHourQuery[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, int shiftDayStart, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlActivityReportDatabase.GetTopGroupsTotalHoursByKey"))
            {
                // Collects raw pairs of common id and seconds from every batch, since one id can
                // come back from several batches.
                var totalSecondsByCommonId = new List<KeyValuePair<int, long>>();
                using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                {
                    var reportIds = await GetReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false);
                    foreach (var reportIdBatch in reportIds.Batch(50))
                    {
                        var hourQueryParameters = GetHourQueryByTableWithParameters(hourQueryByTable);
                        using (Profiler.Task("GetTopGroupsSql"))
                        {
                            connection.EnumerateValues(
                                _activityDatabaseProvider.GetTopGroupsSql(reportIdBatch, (byte)reportGroupType, maxResultCount, hourQueryParameters.Item1, daysOfWeek, hoursOfDay, shiftDayStart), hourQueryParameters.Item2).Each(r =>
                                {
                                    totalSecondsByCommonId.Add(new KeyValuePair<int, long>(r[0].AsInt32(), r[1].AsInt64()));
                                });
                        }
                    }
                }

                // Pairs are grouped by id and their seconds summed as hours; for example, 3600
                // from one batch and 1800 from another give 1.5 hours for that id.
                var groups = totalSecondsByCommonId.GroupBy(p => p.Key, p => p.Value / (60 * 60.0)).Select(@group =>
                    new
                    {
                        commonId = @group.Key,
                        totalHours = @group.Sum()
                    }).ToArray().OrderByDescending(g => g.totalHours).ToArray();
                // The limit is applied again after merging, so the combined result across batches
                // holds at most maxResultCount ids.
                if (maxResultCount != null)
                {
                    groups = groups.OrderByDescending(g => g.totalHours).Take(maxResultCount.Value).ToArray();
                }

                // Ids are unique after grouping, so ToDictionary cannot meet a duplicate key.
                return groups.ToDictionary(g => g.commonId, g => g.totalHours);
            }
        }
    }
}
