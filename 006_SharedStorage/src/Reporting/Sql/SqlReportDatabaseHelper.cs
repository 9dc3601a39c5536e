/*
 * Applies one ReportUpdate to the SQL report tables inside a single transaction passed in by the
 * caller. UpdateAsync first updates the report row through SqlReportingDatabase, then uses the
 * returned ReportId to apply timeline, folder, group and group-list changes in that order, with
 * SQL text supplied by ISqlEntityReportDatabaseProvider. Within each kind, deletes run before
 * updates and updates before creates. Updates and deletes that do not affect exactly one row throw
 * DBConcurrencyException, and the entity cache is written only through a callback registered with
 * ExecuteAfterCommit.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.Generator;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// All fields are set once in the constructor; the helper reads from _update and writes through
    /// _transaction and, from the registered callback, _entityReportCache.
    /// </summary>
    public class SqlReportDatabaseHelper
    {
        /// <summary>
        /// Every statement of the update runs on this one transaction, so they share a single
        /// commit or rollback decided by whoever owns it.
        /// </summary>
        private readonly IDatabaseTransaction _transaction;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly ISqlEntityReportDatabaseProvider _reportDatabaseProvider;
        private readonly string _reportName;
        /// <summary>
        /// Holds the ids and entities to delete, update and create, plus the timeline to create,
        /// update or keep; each step reads its own part.
        /// </summary>
        private readonly ReportUpdate _update;
        /// <summary>
        /// Written only from the callback handed to ExecuteAfterCommit in UpdateTimelineAsync.
        /// </summary>
        private readonly SqlEntityReportCache _entityReportCache;

        public SqlReportDatabaseHelper(IDatabaseTransaction transaction, 
            SqlReportingDatabase reportingDatabase, 
            ISqlEntityReportDatabaseProvider reportDatabaseProvider, 
            string reportName, 
            ReportUpdate update, 
            SqlEntityReportCache entityReportCache)
        {
            _transaction = transaction;
            _reportingDatabase = reportingDatabase;
            _reportDatabaseProvider = reportDatabaseProvider;
            _reportName = reportName;
            _update = update;
            _entityReportCache = entityReportCache;
        }

        /// <summary>
        /// Returns the report row from UpdateReportAsync after all dependent statements were
        /// issued; every later step keys its statements on that row's ReportId.
        /// </summary>
        public async Task<SqlReport> UpdateAsync(CancellationToken cancellationToken)
        {
            // Profiler scopes wrap each step, so their timings nest under this task.
            using (Profiler.Task("ReportDatabaseHelper.Update"))
            {
                // Stores the new subscription position, keys and timestamp together with the
                // current UTC time, and yields the ReportId used by all following steps.
                var sqlReport = await _reportingDatabase.UpdateReportAsync(_transaction,
                    _update.NewSubscriptionPosition,
                    DateTime.UtcNow,
                    _update.SubscriptionKey,
                    _reportName,
                    _update.TimelinePublishKey,
                    _update.TimelineKey,
                    _update.Timestamp,
                    cancellationToken).ConfigureAwait(false);

                // Steps are awaited one after another because they share the same transaction; an
                // exception in any step skips the steps after it.
                await UpdateTimelineAsync(sqlReport, cancellationToken).ConfigureAwait(false);
                await UpdateFoldersAsync(sqlReport.ReportId, cancellationToken).ConfigureAwait(false);
                await UpdateGroupsAsync(sqlReport.ReportId, cancellationToken).ConfigureAwait(false);
                await UpdateGroupListsAsync(sqlReport.ReportId, cancellationToken).ConfigureAwait(false);

                return sqlReport;
            }
        }

        /// <summary>
        /// Inserts and/or updates the report's timeline row, then registers the cache refresh. If
        /// both CreateTimeline and UpdateTimeline are set, the insert runs before the update.
        /// </summary>
        private async Task UpdateTimelineAsync(SqlReport report, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportDatabaseHelper.UpdateTimelineAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A null CreateTimeline skips the insert; the insert's affected-row count is not
                // checked.
                if (_update.CreateTimeline != null)
                {
                    // Schema versions are sent as strings via ToString, and Other as JSON
                    // serialized with JsonSettings.Default.
                    await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.CreateTimelineSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", report.ReportId),
                            DbQueryParameter.Create("TimelineKey", _update.CreateTimeline.TimelineKey),
                            DbQueryParameter.Create("PublishKey", _update.CreateTimeline.PublishKey),
                            DbQueryParameter.Create("Name", _update.CreateTimeline.Name),
                            DbQueryParameter.Create("SchemaName", _update.CreateTimeline.SchemaName),
                            DbQueryParameter.Create("SchemaVersion", _update.CreateTimeline.SchemaVersion.ToString()),
                            DbQueryParameter.Create("BaseSchemaName", _update.CreateTimeline.BaseSchemaName),
                            DbQueryParameter.Create("BaseSchemaVersion", _update.CreateTimeline.BaseSchemaVersion.ToString()),
                            DbQueryParameter.Create("OwnerId", _update.CreateTimeline.OwnerId),
                            DbQueryParameter.Create("EnvironmentId", _update.CreateTimeline.EnvironmentId),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(_update.CreateTimeline.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);
                }

                if (_update.UpdateTimeline != null)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.UpdateTimelineSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", report.ReportId),
                            DbQueryParameter.Create("Name", _update.UpdateTimeline.Name),
                            DbQueryParameter.Create("SchemaName", _update.UpdateTimeline.SchemaName),
                            DbQueryParameter.Create("SchemaVersion", _update.UpdateTimeline.SchemaVersion.ToString()),
                            DbQueryParameter.Create("BaseSchemaName", _update.UpdateTimeline.BaseSchemaName),
                            DbQueryParameter.Create("BaseSchemaVersion", _update.UpdateTimeline.BaseSchemaVersion.ToString()),
                            DbQueryParameter.Create("OwnerId", _update.UpdateTimeline.OwnerId),
                            DbQueryParameter.Create("EnvironmentId", _update.UpdateTimeline.EnvironmentId),
                            DbQueryParameter.Create("Other", JsonConvert.SerializeObject(_update.UpdateTimeline.Other, JsonSettings.Default))
                        }, cancellationToken).ConfigureAwait(false);

                    // Zero or several matched rows mean the stored timeline is not the single row
                    // this update expects; the exception leaves UpdateAsync and skips folders,
                    // groups and lists.
                    if (recordsAffected != 1)
                        throw new DBConcurrencyException();
                }

                // The cache receives the newest known timeline: UpdateTimeline if set, else
                // CreateTimeline, else ExistingTimeline; with only ExistingTimeline set, the
                // unchanged timeline is cached against the new report row.
                _transaction.ExecuteAfterCommit(() =>
                {
                    _entityReportCache.Set(report, _update.UpdateTimeline ?? _update.CreateTimeline ?? _update.ExistingTimeline);
                });
            }
        }

        /// <summary>
        /// Deletes, then updates, then creates folders for the report; deletes and updates must
        /// each affect exactly one row, while creates are not counted.
        /// </summary>
        private async Task UpdateFoldersAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportDatabaseHelper.UpdateFoldersAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var folderId in _update.DeleteFolderIds)
                {
                    // Cancellation is checked before every statement, so a cancelled token stops
                    // between statements and the transaction's owner decides what happens to the
                    // work already issued.
                    cancellationToken.ThrowIfCancellationRequested();
                    var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.DeleteFolderSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("FolderId", folderId)
                        }, cancellationToken).ConfigureAwait(false);

                    if (recordsAffected != 1)
                        throw new DBConcurrencyException();
                }

                foreach (var folder in _update.UpdateFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // UpdateFolderSql and CreateFolderSql receive the same parameter set from
                    // CreateFolderQueryParameters, so both SQL texts must use those names.
                    var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.UpdateFolderSql(),
                        CreateFolderQueryParameters(reportId, folder), cancellationToken).ConfigureAwait(false);

                    if (recordsAffected != 1)
                        throw new DBConcurrencyException();
                }

                foreach (var folder in _update.CreateFolders)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.CreateFolderSql(),
                        CreateFolderQueryParameters(reportId, folder), cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Follows the same delete-update-create order as folders, but new groups are written as
        /// one bulk InsertRowsAsync instead of one statement each.
        /// </summary>
        private async Task UpdateGroupsAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportDatabaseHelper.UpdateGroupsAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (Profiler.Task("Delete"))
                {
                    foreach (var groupId in _update.DeleteGroupIds)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.DeleteGroupSql(),
                            new[]
                            {
                                DbQueryParameter.Create("ReportId", reportId),
                                DbQueryParameter.Create("GroupId", groupId)
                            }, cancellationToken).ConfigureAwait(false);

                        if (recordsAffected != 1)
                            throw new DBConcurrencyException();
                    }
                }

                using (Profiler.Task("Update"))
                {
                    foreach (var group in _update.UpdateGroups)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.UpdateGroupSql(),
                            CreateGroupQueryParameters(reportId, group), cancellationToken).ConfigureAwait(false);

                        if (recordsAffected != 1)
                            throw new DBConcurrencyException();
                    }
                }

                // Skips the bulk insert and its profiler scope when nothing is to be created, so
                // InsertRowsAsync is never called with an empty row set.
                if (_update.CreateGroups.Any())
                {
                    using (Profiler.Task("Create"))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Values are positional, so their order must match the columns of
                        // GroupTable; it differs from CreateGroupQueryParameters, where
                        // ReportGroupType comes later because names, not positions, bind the
                        // values.
                        var rows = _update.CreateGroups.Select(g => DbRow.Create(
                            reportId,
                            g.GroupId,
                            g.ReportGroupType,
                            g.KeyHash,
                            g.Key,
                            g.Name,
                            g.Color,
                            g.SkipColor,
                            g.Icon16,
                            g.Icon32,
                            g.FolderId,
                            g.GroupType,
                            g.IsBillable,
                            g.CommonId,
                            g.SourceId,
                            g.CurrentChangeId.Sequence,
                            g.CurrentChangeId.RandomValue,
                            JsonConvert.SerializeObject(g.Other, JsonSettings.Default)
                        )).ToArray();

                        await _transaction.InsertRowsAsync(_reportDatabaseProvider.GroupTable, rows, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Group lists own their item rows: deleting a list also deletes its items, updating a list
        /// replaces all of its items, and creating a list inserts them.
        /// </summary>
        private async Task UpdateGroupListsAsync(int reportId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("ReportDatabaseHelper.UpdateGroupListsAsync"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var groupListId in _update.DeleteGroupListIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.DeleteGroupListSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupListId", groupListId)
                        }, cancellationToken).ConfigureAwait(false);

                    // The items are deleted only after the list row matched exactly once; the item
                    // delete's own count is not checked, so a list without items passes.
                    if (recordsAffected != 1)
                        throw new DBConcurrencyException();

                    await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.DeleteGroupListItemsSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupListId", groupListId)
                        }, cancellationToken).ConfigureAwait(false);
                }

                foreach (var groupList in _update.UpdateGroupLists)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Uses the same exactly-one check as the other updates; it runs before the
                    // items are touched, so a missing list throws before any of its items are
                    // deleted.
                    var recordsAffected = await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.UpdateGroupListSql(),
                        CreateGroupListQueryParameters(reportId, groupList), cancellationToken).ConfigureAwait(false);

                    if (recordsAffected != 1)
                        throw new DBConcurrencyException();

                    // Items are rebuilt rather than compared: all items of the list are removed
                    // and GroupIds is reinserted, so dropped or reordered ids need no special
                    // handling.
                    await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.DeleteGroupListItemsSql(),
                        new[]
                        {
                            DbQueryParameter.Create("ReportId", reportId),
                            DbQueryParameter.Create("GroupListId", groupList.GroupListId)
                        }, cancellationToken).ConfigureAwait(false);

                    await CreateGroupListItemsAsync(reportId, groupList, cancellationToken).ConfigureAwait(false);
                }

                // New lists are inserted without an affected-row check and then filled with their
                // items.
                foreach (var groupList in _update.CreateGroupLists)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.CreateGroupListSql(),
                        CreateGroupListQueryParameters(reportId, groupList), cancellationToken);

                    await CreateGroupListItemsAsync(reportId, groupList, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Inserts one row per id in GroupIds, numbering DisplayOrder from 1 in list order: ids [7,
        /// 3, 9] get orders 1, 2 and 3. An empty GroupIds inserts nothing, and duplicate ids are
        /// inserted as given.
        /// </summary>
        private async Task CreateGroupListItemsAsync(int reportId, ReportGroupList groupList, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var displayOrder = 0;
            foreach (var groupId in groupList.GroupIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                displayOrder++;
                await _transaction.ExecuteNonQueryAsync(_reportDatabaseProvider.CreateGroupListItemSql(),
                    new[]
                    {
                        DbQueryParameter.Create("ReportId", reportId),
                        DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                        DbQueryParameter.Create("GroupId", groupId),
                        DbQueryParameter.Create("DisplayOrder", displayOrder)
                    }, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Shared by the update and create folder statements; CurrentChangeId is split into its
        /// Sequence and RandomValue parts, and Other is stored as JSON text using
        /// JsonSettings.Default.
        /// </summary>
        private DbQueryParameter[] CreateFolderQueryParameters(int reportId, ReportFolder folder)
        {
            return new[]
            {
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("FolderId", folder.FolderId),
                DbQueryParameter.Create("Key", folder.Key),
                DbQueryParameter.Create("Name", folder.Name),
                DbQueryParameter.Create("Color", folder.Color),
                DbQueryParameter.Create("SourceId", folder.SourceId),
                DbQueryParameter.Create("CurrentChangeSequence", folder.CurrentChangeId.Sequence),
                DbQueryParameter.Create("CurrentChangeRandomValue", folder.CurrentChangeId.RandomValue),
                DbQueryParameter.Create("Other", JsonConvert.SerializeObject(folder.Other, JsonSettings.Default))
            };
        }

        /// <summary>
        /// Named parameters for UpdateGroupSql; unlike the positional rows of the bulk create, only
        /// the names used in the SQL matter here, not their order.
        /// </summary>
        private DbQueryParameter[] CreateGroupQueryParameters(int reportId, ReportGroup group)
        {
            return new[]
            {
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("GroupId", group.GroupId),
                DbQueryParameter.Create("Key", group.Key),
                DbQueryParameter.Create("KeyHash", group.KeyHash),
                DbQueryParameter.Create("Name", group.Name),
                DbQueryParameter.Create("Color", group.Color),
                DbQueryParameter.Create("SkipColor", group.SkipColor),
                DbQueryParameter.Create("Icon16", group.Icon16),
                DbQueryParameter.Create("Icon32", group.Icon32),
                DbQueryParameter.Create("FolderId", group.FolderId),
                DbQueryParameter.Create("GroupType", group.GroupType),
                DbQueryParameter.Create("ReportGroupType", group.ReportGroupType),
                DbQueryParameter.Create("IsBillable", group.IsBillable),
                DbQueryParameter.Create("CommonId", group.CommonId),
                DbQueryParameter.Create("SourceId", group.SourceId),
                DbQueryParameter.Create("CurrentChangeSequence", group.CurrentChangeId.Sequence),
                DbQueryParameter.Create("CurrentChangeRandomValue", group.CurrentChangeId.RandomValue),
                DbQueryParameter.Create("Other", JsonConvert.SerializeObject(group.Other, JsonSettings.Default))
            };
        }

        /// <summary>
        /// Shared by the update and create group-list statements; GroupIds is not included because
        /// items are written through CreateGroupListItemsAsync.
        /// </summary>
        private DbQueryParameter[] CreateGroupListQueryParameters(int reportId, ReportGroupList groupList)
        {
            return new[]
            {
                DbQueryParameter.Create("ReportId", reportId),
                DbQueryParameter.Create("GroupListId", groupList.GroupListId),
                DbQueryParameter.Create("ReportGroupType", groupList.ReportGroupType),
                DbQueryParameter.Create("KeyHash", groupList.KeyHash),
                DbQueryParameter.Create("Key", groupList.Key),
                DbQueryParameter.Create("Name", groupList.Name),
                DbQueryParameter.Create("Color", groupList.Color),
                DbQueryParameter.Create("IsBillable", groupList.IsBillable),
                DbQueryParameter.Create("CommonId", groupList.CommonId),
                DbQueryParameter.Create("SourceId", groupList.SourceId),
                DbQueryParameter.Create("CurrentChangeSequence", groupList.CurrentChangeId.Sequence),
                DbQueryParameter.Create("CurrentChangeRandomValue", groupList.CurrentChangeId.RandomValue),
                DbQueryParameter.Create("Other", JsonConvert.SerializeObject(groupList.Other, JsonSettings.Default))
            };
        }
    }
}
