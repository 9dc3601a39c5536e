/*
 * Maps per-report groups and group lists onto shared common rows, keyed by report group type and
 * key hash, and reads those common rows back. The two Create…Updates methods take the ids of
 * created and then updated entries and build a common key for each from the update's entity cache.
 * They look up existing common ids inside the given transaction and return one record per distinct
 * key. All lookups and reads split their input into batches of SqlSettings.ParameterBatchSize.
 * When Tenant is set, reads use the user-scoped SQL together with the report parameters. Report
 * ids are resolved from timeline publish keys through the reporting database under this report's
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting.Generator;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql {
    public partial class SqlActivityReportDatabase : IActivityReportDatabase {
        /// <summary>
        /// Computed once for the type from the generator type; it scopes every publish-key lookup
        /// made in GetTimelinePublishKeysByReportIdsAsync.
        /// </summary>
        private static readonly string ReportName = ReportNames.Get<ActivityReportGenerator>();
        
        /// <summary>
        /// Builds the common-group records to write for one report update, filling in CommonId
        /// where a common row for the same key already exists in the transaction.
        /// </summary>
        private ActivityReportCommonGroup[] CreateCommonGroupUpdates(
            IDatabaseTransaction transaction,
            ReportUpdate update, CancellationToken cancellationToken) {
            // Created ids come before updated ids, so an updated entry sharing a key with a
            // created one is the one kept by GroupBy/Last below. Each id must appear only once
            // across both lists, or ToDictionary throws.
            int[] entityIds = update.CreateGroups.Concat(update.UpdateGroups).Select(g => g.GroupId)
                .ToArray();
            // With nothing to create or update, an empty array is returned and the database is
            // never queried.
            if (!entityIds.Any()) {
                return new ActivityReportCommonGroup[] { };
            }
            var commonGroupKeyByGroupId = entityIds.ToDictionary(id => id,
                id => new ActivityReportCommonKey(update.EntityCache.GroupCache[id]));
            // Keys with no stored common row are simply absent here, so GetValueOrDefault below
            // gives them CommonId 0.
            var commonGroupKeyWithIds =
                GetCommonGroupIds(transaction, commonGroupKeyByGroupId.Values.ToArray(), cancellationToken)
                    .ToDictionary();
            // GroupBy/Last keeps one record per common key. For example, if created group 5 and
            // updated group 9 share a group type and key hash, only the record built from group 9
            // is returned.
            return entityIds.Select(id => new {
                    Group = update.EntityCache.GroupCache[id],
                    CommonGroupKey = commonGroupKeyByGroupId[id],
                    CommonGroupId = commonGroupKeyWithIds.GetValueOrDefault(commonGroupKeyByGroupId[id])
                })
                .Select(x => new ActivityReportCommonGroup {
                    CommonId = x.CommonGroupId,
                    CommonKey = x.CommonGroupKey,
                    GroupType = x.Group.GroupType,
                    Key = x.Group.Key,
                    Name = x.Group.Name,
                    IsBillable = x.Group.IsBillable,
                    Color = x.Group.Color,
                    Icon16 = x.Group.Icon16,
                    Icon32 = x.Group.Icon32
                })
                .GroupBy(g => g.CommonKey)
                .Select(g => g.Last())
                .ToArray();
        }

        /// <summary>
        /// Same flow as CreateCommonGroupUpdates, for group lists: collect ids, build keys, look up
        /// existing common ids (0 when absent), and keep the last record per key.
        /// </summary>
        private ActivityReportCommonGroupList[] CreateCommonGroupListUpdates(
            IDatabaseTransaction transaction,
            ReportUpdate update, CancellationToken cancellationToken) {
            int[] entityIds = update.CreateGroupLists.Concat(update.UpdateGroupLists).Select(g => g.GroupListId)
                .ToArray();
            if (!entityIds.Any()) {
                return new ActivityReportCommonGroupList[] { };
            }
            var commonKeyByGroupListId = entityIds.ToDictionary(id => id,
                id => new ActivityReportCommonKey(update.EntityCache.GroupListCache[id]));
            var commonGroupListIds = GetCommonGroupListIds(transaction, commonKeyByGroupListId.Values.ToArray(), cancellationToken)
                    .ToDictionary();
            return entityIds.Select(id => new {
                    GroupList = update.EntityCache.GroupListCache[id],
                    CommonKey = commonKeyByGroupListId[id],
                    CommonGroupListId = commonGroupListIds.GetValueOrDefault(commonKeyByGroupListId[id])
                })
                .Select(x => new ActivityReportCommonGroupList {
                    CommonId = x.CommonGroupListId,
                    CommonKey = x.CommonKey,
                    Key = x.GroupList.Key,
                    Name = x.GroupList.Name,
                    Color = x.GroupList.Color,
                    IsBillable = x.GroupList.IsBillable
                })
                .GroupBy(g => g.CommonKey)
                .Select(g => g.Last())
                .ToArray();
        }

        /// <summary>
        /// Parameter names get queryIndex as a suffix ("ReportId3"); a null index formats as empty,
        /// giving "ReportId". Yields ReportId, Hour, DayOfWeek only when it has a value, then
        /// CommonId.
        /// </summary>
        private static IEnumerable<DbQueryParameter> GetKeyParameters(int reportId, DateTime hour, int? dayOfWeek, int commonId, int? queryIndex) {
            yield return DbQueryParameter.Create(string.Format("ReportId{0}", queryIndex), reportId);
            yield return DbQueryParameter.Create(string.Format("Hour{0}", queryIndex), hour);
            if (dayOfWeek.HasValue) {
                yield return DbQueryParameter.Create(string.Format("DayOfWeek{0}", queryIndex), dayOfWeek);
            }
            yield return DbQueryParameter.Create(string.Format("CommonId{0}", queryIndex), commonId);
        }

        /// <summary>
        /// Lazy iterator, so nothing runs, not even the cancellation check, until the caller
        /// enumerates it. Keys are grouped by ReportGroupType, hashes are made distinct, and each
        /// batch is one query. Each row maps column 1, the key hash, with the group type to the id
        /// in column 0.
        /// </summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] keys, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var groupTypeKeyHashes in keys.GroupBy(k => k.ReportGroupType, k => k.KeyHash)) {
                foreach (var keyHashes in groupTypeKeyHashes.Distinct().Batch(SqlSettings.ParameterBatchSize)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Indexes restart at 0 in every batch, so the names run KeyHash0 to
                    // KeyHash(n-1) and match the names handed to the SQL builder.
                    DbQueryParameter[] parameters = keyHashes.Select((kh, i) => DbQueryParameter.Create($"KeyHash{i}", kh)).ToArray();
                    IEnumerable<object[]> query = transaction.EnumerateValues(
                        _activityDatabaseProvider.GetCommonGroupIdsSql(parameters.Select(p => p.Name)),
                        parameters.AppendItem(
                            DbQueryParameter.Create("ReportGroupType", groupTypeKeyHashes.Key)).ToArray());
                    foreach (object[] values in query) {
                        yield return new KeyValuePair<ActivityReportCommonKey, int>(
                            new ActivityReportCommonKey(groupTypeKeyHashes.Key, values[1].AsString()),
                            values[0].AsInt32());
                    }
                }
            }
        }

        /// <summary>
        /// Same batching and row mapping as GetCommonGroupIds, but against the common group-list
        /// SQL.
        /// </summary>
        private IEnumerable<KeyValuePair<ActivityReportCommonKey, int>> GetCommonGroupListIds(IDatabaseTransaction transaction, ActivityReportCommonKey[] keys, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var groupTypeKeyHashes in keys.GroupBy(k => k.ReportGroupType, k => k.KeyHash)) {
                foreach (var keyHashes in groupTypeKeyHashes.Distinct().Batch(SqlSettings.ParameterBatchSize)) {
                    cancellationToken.ThrowIfCancellationRequested();
                    DbQueryParameter[] parameters = keyHashes.Select((kh, i) => DbQueryParameter.Create($"KeyHash{i}", kh)).ToArray();
                    IEnumerable<object[]> query = transaction.EnumerateValues(
                        _activityDatabaseProvider.GetCommonGroupListIdsSql(parameters.Select(p => p.Name)),
                        parameters.AppendItem(
                            DbQueryParameter.Create("ReportGroupType", groupTypeKeyHashes.Key)).ToArray());
                    foreach (object[] values in query) {
                        yield return new KeyValuePair<ActivityReportCommonKey, int>(
                            new ActivityReportCommonKey(groupTypeKeyHashes.Key, values[1].AsString()),
                            values[0].AsInt32());
                    }
                }
            }
        }

        /// <summary>
        /// Reads common groups of one group type by key hash. Each batch is read fully into an
        /// array before its rows are yielded.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection,
            ReportGroupType groupType, IEnumerable<string> keyHashes) {
            // Key hashes and the group type are written into the SQL text; a user tenant reads
            // the groups of its own reports.
            foreach (var keyHashBatch in keyHashes.Batch(SqlSettings.ParameterBatchSize)) {
                object[][] commonGroups = connection.EnumerateValues(
                    Tenant == null
                        ? _activityDatabaseProvider.GetGroupReportCommonGroupsSql(keyHashBatch, (byte)groupType)
                        : _activityDatabaseProvider.GetGroupReportUserCommonGroupsSql(keyHashBatch, (byte)groupType),
                    GetReportParameters().ToArray()).ToArray();
                foreach (var commonGroupId in commonGroups) {
                    yield return ActivityReportCommonGroup.Create(commonGroupId);
                }
            }
        }

        /// <summary>
        /// Reads common groups by common id, one query per batch. Only the user-tenant query
        /// receives the report parameters.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection,
            IEnumerable<int> commonIds) {
            foreach (var commonIdBatch in commonIds.Batch(SqlSettings.ParameterBatchSize)) {
                object[][] commonGroups;
                // A user tenant reads the groups of its own reports, by the UserId parameter; the
                // ids are written into the SQL text.
                if (Tenant != null) {
                    commonGroups = connection.EnumerateValues(
                        _activityDatabaseProvider.GetGroupReportUserCommonGroupsSql(commonIdBatch),
                        GetReportParameters().ToArray()).ToArray();
                } else {
                    commonGroups = connection.EnumerateValues(
                        _activityDatabaseProvider.GetGroupReportCommonGroupsSql(commonIdBatch)).ToArray();
                }
                foreach (var commonGroupId in commonGroups) {
                    yield return ActivityReportCommonGroup.Create(commonGroupId);
                }
            }
        }

        /// <summary>
        /// Reads common group lists by common id. With a tenant, the user-scoped SQL and report
        /// parameters are used; otherwise the global SQL is used with no parameters.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroupList> EnumerateCommonGroupLists(IDatabaseConnection connection,
            IEnumerable<int> commonIds) {
            foreach (var commonIdBatch in commonIds.Batch(SqlSettings.ParameterBatchSize)) {
                object[][] commonGroupLists;
                if (Tenant != null) {
                    commonGroupLists = connection.EnumerateValues(
                        _activityDatabaseProvider.GetUserCommonGroupListSql(commonIdBatch),
                        GetReportParameters().ToArray()).ToArray();
                } else {
                    commonGroupLists = connection.EnumerateValues(
                        _activityDatabaseProvider.GetCommonGroupListSql(commonIdBatch)).ToArray();
                }

                foreach (var commonGroupListId in commonGroupLists) {
                    yield return ActivityReportCommonGroupList.Create(commonGroupListId);
                }
            }
        }

        /// <summary>
        /// Returns null when no report has the key. Single throws if more than one report id is
        /// found for it.
        /// </summary>
        private async Task<int?> GetReportIdAsync(IDatabaseConnection connection, string timelinePublishKey, CancellationToken cancellationToken) {
            int[] reportIds = await GetReportIdsAsync(connection, new[] {timelinePublishKey}, cancellationToken).ConfigureAwait(false);
            return reportIds.Any() ? reportIds.Single() : (int?)null;
        }

        /// <summary>
        /// Keeps only the report ids, the dictionary keys, and drops the publish keys they map to.
        /// </summary>
        private async Task<int[]> GetReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken) {
            return (await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false)).Keys.ToArray();
        }

        /// <summary>
        /// Delegates to the reporting database, restricted to reports named ReportName.
        /// </summary>
        private Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(
            IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken) {
            return _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(
                connection, ReportName, timelinePublishKeys, cancellationToken: cancellationToken);
        }
    }
}
