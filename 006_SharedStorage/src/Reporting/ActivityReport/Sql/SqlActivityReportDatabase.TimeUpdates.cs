/*
 * Keeps a report's stored time totals in step with changes, inside a caller-supplied database
 * transaction. All SQL text comes from `_activityDatabaseProvider`, and each method repeats its
 * work for every rule in `ActivityReportTimeTableRules.All`, so each of those time tables gets the
 * same change. Group rows can be moved to another group type, or re-keyed to another common group
 * id, with overlapping rows merged first. Per-hour activity rows and group or group-list time
 * deltas are applied as deletes, updates and inserts. When a statement affects a different number
 * of rows than the code expects, it throws `DBConcurrencyException` rather than carrying on.
 */
#define TRACE
#define DEBUG

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase
        : IActivityReportDatabase
    {
        /// <summary>
        /// For each time table rule, copies the report's rows for `oldCommonGroupId` from the old
        /// group type's table into the new group type's table under `newCommonGroupId`, then
        /// deletes the originals. Affected row counts are not checked here, so a common id with no
        /// rows moves nothing and raises no error.
        /// </summary>
        private async Task MoveGroupTimesToNewGroupTypeAsync(
            IDatabaseTransaction transaction,
            int reportId,
            byte oldGroupType,
            int oldCommonGroupId,
            byte newGroupType,
            int newCommonGroupId,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked before any statement runs and again before each copy and
            // delete, so a cancelled call stops between statements rather than in the middle of
            // one.
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // The copy must run before the delete. If the order were swapped, the old rows
                // would already be gone and nothing would be copied.
                await
                    transaction.ExecuteNonQueryAsync(
                        _activityDatabaseProvider.CopyGroupTimesSql(
                            timeTableRule,
                            oldGroupType,
                            newGroupType),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                            DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                        },
                        cancellationToken)
                        .ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                // The delete is keyed only by report and old common id in the old group type, so
                // it removes every row the copy above just read.
                await
                    transaction.ExecuteNonQueryAsync(
                        _activityDatabaseProvider.DeleteGroupTimesSql(timeTableRule, oldGroupType),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("CommonId", oldCommonGroupId)
                        },
                        cancellationToken)
                        .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Re-keys the report's rows from `oldCommonGroupId` to `newCommonGroupId` within one group
        /// type, for every time table rule. A time slot can already hold a row for both ids, and a
        /// plain move would then leave two rows for that slot. So such duplicates are merged into
        /// the new id's row, their old rows are deleted, and only then are the remaining old rows
        /// moved.
        /// </summary>
        private async Task MoveGroupTimesToNewCommonGroupAsync(
            IDatabaseTransaction transaction,
            int reportId,
            byte reportGroupType,
            int oldCommonGroupId,
            int newCommonGroupId,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var timeTableRule in ActivityReportTimeTableRules.All)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each result row holds the hour (column 0), the old and new ids' seconds (columns
                // 1 and 2) and, only for rules with a day-of-week column, the day of week (column
                // 3). The result is materialised because it is walked twice below, once for
                // updates and once for deletes.
                var duplicates =
                    transaction
                        .EnumerateValues(
                            _activityDatabaseProvider.GetGroupTimeDuplicatesSql(timeTableRule, reportGroupType),
                            new[]
                            {
                                DbQueryParameter.Create("ReportId", reportId),
                                DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                                DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                            })
                        .Select(
                            r =>
                                new
                                {
                                    Hour = r[0].AsDateTime(),
                                    DayOfWeek = timeTableRule.ContainsDayOfWeekColumn ? r[3].AsInt32() : (int?)null,
                                    OldGroupTotalSeconds = r[1].AsInt32(),
                                    NewGroupTotalSeconds = r[2].AsInt32()
                                })
                        .ToArray();

                // Each duplicate's new-id row is set to the sum of both totals. For example, old
                // 600 and new 300 give 900. The update must touch exactly one row, otherwise
                // `DBConcurrencyException` stops the move.
                foreach (var duplicate in duplicates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Update new group seconds
                    if (
                        await
                            transaction.ExecuteNonQueryAsync(
                                new[]
                                {
                                    _activityDatabaseProvider.UpdateGroupTimeQuery(
                                        timeTableRule,
                                        reportGroupType,
                                        duplicate.OldGroupTotalSeconds + duplicate.NewGroupTotalSeconds,
                                        reportId,
                                        DateTime.SpecifyKind(duplicate.Hour, DateTimeKind.Unspecified),
                                        duplicate.DayOfWeek,
                                        newCommonGroupId)
                                },
                                cancellationToken)
                                .ConfigureAwait(false) != 1)
                    {
                        throw new DBConcurrencyException();
                    }
                }

                // Deletes are grouped by day of week because each delete statement takes a single
                // `DayOfWeek` parameter. Rules without that column group under a null key, and for
                // them the parameter is dropped by the null filter.
                foreach (var duplicatesByDayOfWeek in duplicates.GroupBy(d => d.DayOfWeek))
                {
                    // Batches of 100 hours give parameters Hour0 to Hour99 plus ReportId, CommonId
                    // and an optional DayOfWeek, which is at most 103 per statement.
                    foreach (var duplicateHourBatch in
                        duplicatesByDayOfWeek.Select(d => d.Hour)
                            // Avoid hitting SQL server limit on 2100 max parameter count.
                            .Batch(100))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Parameter names restart at Hour0 for each batch, which is safe because
                        // every batch is its own statement.
                        var hourParameters =
                            duplicateHourBatch
                                .Select((h, i) => DbQueryParameter.Create("Hour" + i, h))
                                .ToArray();

                        // Delete old copies
                        if (
                            await
                                transaction.ExecuteNonQueryAsync(
                                    _activityDatabaseProvider.DeleteGroupTimesSql(
                                        timeTableRule,
                                        reportGroupType,
                                        hourParameters.Select(p => p.Name)),
                                    hourParameters
                                        .AppendItem(DbQueryParameter.Create("ReportId", reportId))
                                        .AppendItem(DbQueryParameter.Create("CommonId", oldCommonGroupId))
                                        .AppendItem(
                                            duplicatesByDayOfWeek.Key == null
                                                ? null
                                                : DbQueryParameter.Create("DayOfWeek", duplicatesByDayOfWeek.Key))
                                        .Where(p => p != null)
                                        .ToArray(),
                                    cancellationToken)
                                    .ConfigureAwait(false) != duplicateHourBatch.Length)
                        {
                            // Each hour in the batch must delete exactly one old-id row. For
                            // example, a 100-hour batch must report 100 affected rows.
                            throw new DBConcurrencyException();
                        }
                    }
                }

                // By this point the old id holds only slots the new id lacks, so the move below
                // cannot meet a duplicate.
                cancellationToken.ThrowIfCancellationRequested();

                await
                    transaction.ExecuteNonQueryAsync(
                        _activityDatabaseProvider.MoveGroupTimesSql(timeTableRule, reportGroupType),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("OldCommonId", oldCommonGroupId),
                            DbQueryParameter.Create("NewCommonId", newCommonGroupId)
                        },
                        cancellationToken)
                        .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Applies the update's group deltas, resolving their common keys to group ids with
        /// `GetCommonGroupIds` inside the same transaction.
        /// </summary>
        private async Task UpdateGroupTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportUpdate update,
            CancellationToken cancellationToken)
        {
            await UpdateGroupTimesAsync(
                    transaction,
                    reportId,
                    update.GroupTimeDeltas,
                    keys => GetCommonGroupIds(transaction, keys, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Same as the group variant, but applies group-list deltas and resolves their keys with
        /// `GetCommonGroupListIds`.
        /// </summary>
        private async Task UpdateGroupListTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportUpdate update,
            CancellationToken cancellationToken)
        {
            await UpdateGroupTimesAsync(
                    transaction,
                    reportId,
                    update.GroupListTimeDeltas,
                    keys => GetCommonGroupListIds(transaction, keys, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Applies per-hour activity changes. Listed deletions are removed first, then new (report,
        /// hour, activity) rows are bulk inserted. A null delta set does nothing. Because deletes
        /// run before inserts, if an hour and activity pair is both deleted and re-added, the newly
        /// inserted row is the one that remains.
        /// </summary>
        private async Task UpdateActivityTimesByHourAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityTimeTableDeltas activityTimeTableDeltas,
            CancellationToken cancellationToken)
        {
            if (activityTimeTableDeltas == null)
            {
                return;
            }

            using (Profiler.Task(nameof(UpdateActivityTimesByHourAsync)))
            {
                var insertRows =
                    activityTimeTableDeltas
                        .Inserts
                        .Select(i => DbRow.Create(reportId, i.Hour, i.ActivityId))
                        .ToArray();

                // The index `i` is passed to both the SQL and `GetReportParameters`, so each
                // delete in the batch gets its own parameter names.
                var deletionQueries =
                    activityTimeTableDeltas
                        .Deletions
                        .Select(
                            (td, i) =>
                                DbQuery.Create(
                                    _activityDatabaseProvider.DeleteActivityTimeByHourSql(i),
                                    GetReportParameters(
                                        reportId,
                                        DateTime.SpecifyKind(td.Hour, DateTimeKind.Unspecified),
                                        td.ActivityId,
                                        i).ToArray()))
                        .ToArray();

                if (deletionQueries.Any())
                {
                    using (Profiler.Task("DeleteActivityTimeByHour"))
                    {
                        var affectedDeletionRows =
                            await
                                transaction.ExecuteNonQueryAsync(deletionQueries, cancellationToken)
                                    .ConfigureAwait(false);

                        // The summed affected count must equal the number of delete statements,
                        // one row each. For example, 5 deletions reporting 4 rows throws.
                        if (affectedDeletionRows != deletionQueries.Length)
                        {
                            throw new DBConcurrencyException(
                                $"Invalid number of deletes. Expected {deletionQueries.Length}, but was {affectedDeletionRows}.");
                        }
                    }
                }

                if (insertRows.Any())
                {
                    using (Profiler.Task("InsertActivityTimeByHour"))
                    {
                        await
                            transaction.InsertRowsAsync(
                                _activityDatabaseProvider.ActivityTimeTableByHour(),
                                insertRows,
                                cancellationToken)
                                .ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Applies time deltas for groups or group lists. It resolves common keys to ids through
        /// `getCommonIds`, splits the deltas by report group type, and for each group type and time
        /// table rule merges deltas per time key. It then reads the rows that already exist and
        /// turns each merged delta into an insert, an update to the new total, or a delete when the
        /// total reaches zero. Deletes run first, then updates, then inserts.
        /// </summary>
        private async Task UpdateGroupTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportTimeDelta[] timeDeltas,
            Func<ActivityReportCommonKey[], IEnumerable<KeyValuePair<ActivityReportCommonKey, int>>> getCommonIds,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UpdateGroupTimesAsync)))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // An empty delta array returns before `getCommonIds` is called, so no lookup query
                // runs.
                if (!timeDeltas.Any())
                {
                    return;
                }

                // Every delta's common key must resolve here, because the merge below looks up
                // `commonGroupIdByCommonKey[d.CommonKey]` for each delta.
                var commonGroupIdByCommonKey =
                    getCommonIds(
                        timeDeltas
                            .Select(d => d.CommonKey)
                            .ToArray())
                        .ToDictionary();

                // The existing-times query is filtered only by report, hours and day of week, so
                // it can return other groups' rows. This set keeps just the ids touched by this
                // update.
                var commonGroupIds = commonGroupIdByCommonKey.Values.ToHashSet();

                // Group types are handled separately because each one has its own tables, chosen
                // by passing the group type to the provider.
                var deltasByGroupType =
                    timeDeltas
                        .GroupBy(d => d.CommonKey.ReportGroupType)
                        .Select(g => new { GroupType = g.Key, Deltas = g.ToArray() })
                        .ToArray();

                foreach (var groupTypeDeltas in deltasByGroupType)
                {
                    foreach (var timeTableRule in ActivityReportTimeTableRules.All)
                    {
                        // Deltas whose hours map to the same time part for this rule and share a
                        // common id collapse into one total. For example, if the rule's
                        // `GetTimePart` maps 09:00 and 14:00 of one day to the same part, deltas
                        // of +300 and -120 for one id become a single +180.
                        using (Profiler.Task($"UpdateTable.{(ReportGroupType)groupTypeDeltas.GroupType}.{timeTableRule.TimeGrouping}"))
                        {
                            // We must first merge all the deltas that share the same key, and only then
                            // commit the change to database.
                            var timeCombinedDeltas =
                                groupTypeDeltas
                                    .Deltas
                                    .GroupBy(
                                        d =>
                                            new ActivityReportTimeKey(
                                                timeTableRule.GetTimePart(d.Hour),
                                                commonGroupIdByCommonKey[d.CommonKey]))
                                    .Select(
                                        g =>
                                            new ActivityReportTime(
                                                g.Key,
                                                g.Sum(d => d.DeltaSeconds)))
                                    .ToArray();

                            // Filled with `Add`, which throws if one (time part, common id) key
                            // comes back twice. This relies on the table holding at most one row
                            // per key.
                            var existingTimes = new Dictionary<ActivityReportTimeKey, ActivityReportTime>();
                            using (Profiler.Task("GetExistingTimes"))
                            {
                                // Grouped by day of week because the query takes one `DayOfWeek`
                                // parameter. The null key used by rules without that column leaves
                                // the parameter out.
                                foreach (
                                    var dayOfWeekListing in timeCombinedDeltas.GroupBy(d => d.Key.TimePart.DayOfWeek))
                                {
                                    // Hours are made distinct before batching, so a batch holds at
                                    // most 100 Hour parameters plus ReportId and an optional
                                    // DayOfWeek.
                                    foreach (
                                        var hoursListing in
                                        dayOfWeekListing
                                            .Select(d => d.Key.TimePart.Hour)
                                            .Distinct()
                                            // Avoid hitting SQL server limit on 2100 max parameter count.
                                            .Batch(100))
                                    {
                                        var hourParameters =
                                            hoursListing
                                                .Select(
                                                    (h, i) =>
                                                        DbQueryParameter.Create(
                                                            "Hour" + i,
                                                            h))
                                                .ToArray();

                                        var sql =
                                            this._activityDatabaseProvider.GetGroupTimesSql(
                                                timeTableRule,
                                                groupTypeDeltas.GroupType,
                                                hourParameters.Select(p => p.Name));

                                        // Result columns are hour (0), common id (1), total
                                        // seconds (2) and, only for rules with a day-of-week
                                        // column, the day of week (3).
                                        transaction.EnumerateValues(
                                            sql,
                                            hourParameters
                                                .AppendItem(DbQueryParameter.Create("ReportId", reportId))
                                                .AppendItem(
                                                    dayOfWeekListing.Key == null
                                                        ? null
                                                        : DbQueryParameter.Create("DayOfWeek", dayOfWeekListing.Key))
                                                .Where(p => p != null)
                                                .ToArray())
                                            .Select(
                                                r =>
                                                    new ActivityReportTime(
                                                        new ActivityReportTimeKey(
                                                            new ActivityReportTimePart(
                                                                r[0].AsDateTime(),
                                                                timeTableRule.ContainsDayOfWeekColumn
                                                                    ? r[3].AsInt32()
                                                                    : (int?)null),
                                                            r[1].AsInt32()),
                                                        r[2].AsInt32()))
                                            .Where(t => commonGroupIds.Contains(t.Key.CommonId))
                                            .Each(t => existingTimes.Add(t.Key, t));
                                    }
                                }
                            }

                            var inserts = new List
                                <DbRow>();
                            var updates = new List
                                <Tuple<ActivityReportTime, int>>();
                            var deletions = new List
                                <ActivityReportTime>();
                            // Each merged delta is classified against what is stored. For example,
                            // with 600 stored, -600 gives 0 and a delete, -200 gives 400 and an
                            // update, and a key with no row is inserted with the delta's own
                            // total.
                            foreach (var delta in timeCombinedDeltas)
                            {
                                var existingTime = existingTimes.GetValueOrDefault(delta.Key);
                                if (existingTime == null)
                                {
                                    // The inserted row's column layout depends on whether the
                                    // rule's table has a day-of-week column, matching the order of
                                    // the table's columns.
                                    inserts.Add(
                                        timeTableRule.ContainsDayOfWeekColumn
                                            ? DbRow.Create(
                                                reportId,
                                                DateTime.SpecifyKind(delta.Key.TimePart.Hour, DateTimeKind.Unspecified),
                                                delta.Key.TimePart.DayOfWeek,
                                                delta.Key.CommonId,
                                                delta.TotalSeconds)
                                            : DbRow.Create(
                                                reportId,
                                                DateTime.SpecifyKind(delta.Key.TimePart.Hour, DateTimeKind.Unspecified),
                                                delta.Key.CommonId,
                                                delta.TotalSeconds));
                                }
                                else
                                {
                                    // Updates write this absolute total rather than an increment,
                                    // so the value read above decides the stored result.
                                    var newTotal = existingTime.TotalSeconds + delta.TotalSeconds;
                                    if (newTotal == 0)
                                    {
                                        deletions.Add(delta);
                                    }
                                    else
                                    {
                                        updates.Add(Tuple.Create(delta, newTotal));
                                    }
                                }
                            }

                            // Deletes, then updates, then inserts are executed. The three lists
                            // hold distinct keys, because each merged delta lands in exactly one
                            // list.
                            if (deletions.Any())
                            {
                                using (Profiler.Task("DeleteGroupTime"))
                                {
                                    // The index `i` is passed to both the SQL and
                                    // `GetKeyParameters`, so every delete in the batch has its own
                                    // parameter names.
                                    var queries =
                                        deletions.Select(
                                            (td, i) =>
                                                DbQuery.Create(
                                                    _activityDatabaseProvider.DeleteGroupTimeSql(
                                                        timeTableRule,
                                                        groupTypeDeltas.GroupType,
                                                        i),
                                                    GetKeyParameters(
                                                            reportId,
                                                            td.Key.TimePart.Hour,
                                                            td.Key.TimePart.DayOfWeek,
                                                            td.Key.CommonId,
                                                            i)
                                                        .ToArray()))
                                            .ToArray();

                                    int rightNumOfRowsAffected =
                                        await transaction.ExecuteNonQueryAsync(queries, cancellationToken)
                                            .ConfigureAwait(false);

                                    // Each delete must remove one row. A mismatch means the rows
                                    // differ from what was just read, so `DBConcurrencyException`
                                    // is thrown instead of leaving totals half applied.
                                    if (rightNumOfRowsAffected != queries.Length)
                                    {
                                        throw new DBConcurrencyException(
                                            $"Invalid number of deletes. Expected {queries.Length}, " +
                                            $"but was {rightNumOfRowsAffected}.");
                                    }
                                }
                            }

                            // Each update query carries the precomputed new total and the key of
                            // the row it targets.
                            if (updates.Any())
                            {
                                using (Profiler.Task("UpdateGroupTime"))
                                {
                                    var queries =
                                        updates.Select(
                                            (td, i) =>
                                                this._activityDatabaseProvider.UpdateGroupTimeQuery(
                                                    timeTableRule,
                                                    groupTypeDeltas.GroupType,
                                                    td.Item2,
                                                    reportId,
                                                    td.Item1.Key.TimePart.Hour,
                                                    td.Item1.Key.TimePart.DayOfWeek,
                                                    td.Item1.Key.CommonId)).ToArray();

                                    int rightNumOfRowsAffected =
                                        await transaction.ExecuteNonQueryAsync(queries, cancellationToken)
                                            .ConfigureAwait(false);

                                    // As with deletes, each update must touch exactly one row, or
                                    // the counts show the table changed since the read.
                                    if (rightNumOfRowsAffected != queries.Length)
                                    {
                                        throw new DBConcurrencyException(
                                            $"Invalid number of updates. Expected {queries.Length}, " +
                                            $"but was {rightNumOfRowsAffected}.");
                                    }
                                }
                            }

                            // New keys are bulk inserted into the table chosen for this rule and
                            // group type. Insert counts are not checked here.
                            if (inserts.Any())
                            {
                                using (Profiler.Task("InsertGroupTime"))
                                {
                                    await transaction.InsertRowsAsync(
                                        this._activityDatabaseProvider.GroupTimeTable(
                                            timeTableRule,
                                            groupTypeDeltas.GroupType),
                                        inserts.ToArray(),
                                        cancellationToken)
                                        .ConfigureAwait(false);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
