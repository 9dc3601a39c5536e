using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Reads the entity rows of one report kind; the report of a timeline is found by the
    /// timeline's publish key.
    /// </summary>
    public class SqlEntityReportDatabase : IEntityReportDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly ISqlEntityReportDatabaseProvider _provider;
        private readonly SqlReportingDatabase _reportingDatabase;
        private readonly SqlEntityReportCache _entityReportCache;
        private readonly string _reportName;

        public SqlEntityReportDatabase(ISqlDatabase database, ISqlEntityReportDatabaseProvider provider, SqlReportingDatabase reportingDatabase,
            SqlEntityReportCache entityReportCache, string reportName)
        {
            _database = database;
            _provider = provider;
            _reportingDatabase = reportingDatabase;
            _entityReportCache = entityReportCache;
            _reportName = reportName;
        }

        public async Task<ReportTimeline> GetTimelineAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            // The cache is filled once from all of this report's timelines. An unknown publish key
            // gives null.
            await _entityReportCache.EnsurePopulatedAsync(GetTimelinesWithReportsAsync, cancellationToken).ConfigureAwait(false);
            return _entityReportCache.Get(timelinePublishKey)?.Item1;
        }

        public Task<ReportFolder[]> GetFoldersAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            return QueryAsync(timelinePublishKey, folderIds, "FolderId", p => _provider.GetFoldersSql(p), CreateFolder, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            // The cast picks the int[] overload; a null id list reads every group of the report.
            return GetGroupsAsync(timelinePublishKey, (int[])null, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            return QueryAsync(timelinePublishKey, groupIds, "GroupId", p => _provider.GetGroupsSql(p, null, null), CreateGroup, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsAsync(string timelinePublishKey, string[] groupKeys, CancellationToken cancellationToken)
        {
            // Keys are matched through their hash, so groupKeys must not be null. An empty array
            // gives nothing.
            return QueryAsync(timelinePublishKey, groupKeys.Select(ReportHelper.CreateKeyHash).ToArray(), "KeyHash", p => _provider.GetGroupsSql(null, p, null), CreateGroup, cancellationToken);
        }

        public Task<ReportGroup[]> GetGroupsByFolderIdsAsync(string timelinePublishKey, int[] folderIds, CancellationToken cancellationToken)
        {
            return QueryAsync(timelinePublishKey, folderIds, "FolderId", p => _provider.GetGroupsSql(null, null, p), CreateGroup, cancellationToken);
        }

        public Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return GetGroupListsAsync(timelinePublishKey, (int[])null, cancellationToken);
        }

        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, int[] groupListIds, CancellationToken cancellationToken)
        {
            // Group ids are filled in by a second query over the lists that were found.
            return await AddGroupIdsAsync(timelinePublishKey,
                await QueryAsync(timelinePublishKey, groupListIds, "GroupListId", p => _provider.GetGroupListsSql(p, null), CreateGroupList, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }

        public async Task<ReportGroupList[]> GetGroupListsAsync(string timelinePublishKey, string[] groupListKeys, CancellationToken cancellationToken)
        {
            return await AddGroupIdsAsync(timelinePublishKey,
                await QueryAsync(timelinePublishKey, groupListKeys.Select(ReportHelper.CreateKeyHash).ToArray(), "KeyHash", p => _provider.GetGroupListsSql(null, p), CreateGroupList, cancellationToken).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);
        }

        public async Task<ReportGroupList[]> GetGroupListsContainingGroupIdsAsync(string timelinePublishKey, int[] groupIds, CancellationToken cancellationToken)
        {
            // Rows are list id, group id and order value. A list's ids follow the order value, and
            // a repeated id keeps its first place.
            var groupIdsByGroupListId = (await QueryAsync(timelinePublishKey, groupIds, "GroupId", p => _provider.GetGroupListItemsForGroupListsContainingGroupIdsSql(p),
                    r => Tuple.Create(r[0].AsInt32(), r[1].AsInt32(), r[2].AsInt32()), cancellationToken).ConfigureAwait(false))
                .GroupBy(i => i.Item1)
                .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Item3).Select(i => i.Item2).Distinct().ToArray());
            // Only lists with at least one matching item are read, so every list id returned has
            // an entry in the dictionary.
            var groupLists = await QueryAsync(timelinePublishKey, groupIdsByGroupListId.Keys.ToArray(), "GroupListId", p => _provider.GetGroupListsSql(p, null), CreateGroupList, cancellationToken).ConfigureAwait(false);
            groupLists.Each(gl => gl.GroupIds = groupIdsByGroupListId[gl.GroupListId]);
            return groupLists;
        }

        private async Task<ReportGroupList[]> AddGroupIdsAsync(string timelinePublishKey, ReportGroupList[] groupLists, CancellationToken cancellationToken)
        {
            var groupIdsByGroupListId = (await QueryAsync(timelinePublishKey, groupLists.Select(gl => gl.GroupListId).ToArray(), "GroupListId", p => _provider.GetGroupListItemsSql(p),
                    r => Tuple.Create(r[0].AsInt32(), r[1].AsInt32(), r[2].AsInt32()), cancellationToken).ConfigureAwait(false))
                .GroupBy(i => i.Item1)
                .ToDictionary(g => g.Key, g => g.OrderBy(i => i.Item3).Select(i => i.Item2).ToArray());
            // A list without items gets an empty array, never null.
            groupLists.Each(gl => gl.GroupIds = groupIdsByGroupListId.TryGetValue(gl.GroupListId, out var ids) ? ids : new int[0]);
            return groupLists;
        }

        /// <summary>
        /// Runs the query for the timeline's report, with the values given as parameters named
        /// prefix0, prefix1, ... in batches; null values run it once without the filter. An unknown
        /// timeline or an empty value list gives nothing.
        /// </summary>
        private async Task<T[]> QueryAsync<TValue, T>(string timelinePublishKey, TValue[] values, string parameterPrefix,
            Func<IEnumerable<string>, string> getSql, Func<object[], T> create, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The cast makes a missing report give null instead of 0, which could pass as a
                // report id.
                var reportId = (await _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(connection, _reportName, new[] { timelinePublishKey }, cancellationToken).ConfigureAwait(false))
                    .Keys.Cast<int?>().SingleOrDefault();
                // A null value list is not empty here; it runs one unfiltered query.
                if (reportId == null || values?.Length == 0)
                    return new T[0];

                var result = new List<T>();
                // Values are made distinct and sent in batches of SqlSettings.ParameterBatchSize
                // to keep each statement's parameter count bounded. The number of queries is the
                // distinct count divided by the batch size, rounded up.
                foreach (var batch in values == null ? new TValue[][] { null } : values.Distinct().Batch(SqlSettings.ParameterBatchSize))
                {
                    // Parameter names restart at prefix0 in every batch.
                    var parameters = batch?.Select((v, i) => DbQueryParameter.Create(parameterPrefix + i, v)).ToArray();
                    // ReportId is always added, so the SQL must reference it. Batch results are
                    // appended in batch order.
                    result.AddRange(connection.EnumerateValues(getSql(parameters?.Select(p => p.Name)),
                            (parameters ?? new DbQueryParameter[0]).Append(DbQueryParameter.Create("ReportId", reportId.Value)).ToArray())
                        .Select(create));
                }
                return result.ToArray();
            }
        }

        private async Task<Tuple<ReportTimeline, SqlReport>[]> GetTimelinesWithReportsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reports = (await _reportingDatabase.GetReportsAsync(connection, _reportName, cancellationToken).ConfigureAwait(false)).ToDictionary(r => r.ReportId);
                // Timelines whose report id is not one of this report name's reports are skipped.
                return connection.EnumerateValues(_provider.GetTimelinesSql())
                    .Where(r => reports.ContainsKey(r[0].AsInt32()))
                    .Select(r => Tuple.Create(new ReportTimeline
                    {
                        TimelineKey = r[1].AsString(),
                        PublishKey = r[2].AsString(),
                        Name = r[3].AsString(),
                        SchemaName = r[4].AsString(),
                        SchemaVersion = Version.Parse(r[5].AsString()),
                        BaseSchemaName = r[6].AsString(),
                        BaseSchemaVersion = Version.Parse(r[7].AsString()),
                        OwnerId = r[8].AsInt32(),
                        EnvironmentId = r[9].AsString(),
                        Other = ReadOther(r[10])
                    }, reports[r[0].AsInt32()]))
                    .ToArray();
            }
        }

        /// <summary>
        /// Column positions must match GetFoldersSql.
        /// </summary>
        private static ReportFolder CreateFolder(object[] r)
        {
            return new ReportFolder
            {
                FolderId = r[0].AsInt32(),
                Key = r[1].AsString(),
                Name = r[2].AsString(),
                Color = r[3].AsString(),
                SourceId = r[4].AsString(),
                CurrentChangeId = new RandomSequence(r[5].AsInt32(), r[6].AsInt32()),
                Other = ReadOther(r[7])
            };
        }

        /// <summary>
        /// Column positions must match GetGroupsSql. The change id is built from the two columns
        /// after the source id.
        /// </summary>
        private static ReportGroup CreateGroup(object[] r)
        {
            return new ReportGroup
            {
                GroupId = r[0].AsInt32(),
                ReportGroupType = r[1].AsByte(),
                KeyHash = r[2].AsString(),
                Key = r[3].AsString(),
                Name = r[4].AsString(),
                Color = r[5].AsString(),
                SkipColor = r[6].AsBoolean(),
                Icon16 = r[7].AsNullableByteArray(),
                Icon32 = r[8].AsNullableByteArray(),
                FolderId = r[9].AsNullableInt32(),
                GroupType = r[10].AsString(),
                IsBillable = r[11].AsNullableBoolean(),
                CommonId = r[12].AsNullableInt32(),
                SourceId = r[13].AsString(),
                CurrentChangeId = new RandomSequence(r[14].AsInt32(), r[15].AsInt32()),
                Other = ReadOther(r[16])
            };
        }

        /// <summary>
        /// Column positions must match GetGroupListsSql.
        /// </summary>
        private static ReportGroupList CreateGroupList(object[] r)
        {
            return new ReportGroupList
            {
                GroupListId = r[0].AsInt32(),
                ReportGroupType = r[1].AsByte(),
                KeyHash = r[2].AsString(),
                Key = r[3].AsString(),
                Name = r[4].AsString(),
                Color = r[5].AsString(),
                IsBillable = r[6].AsNullableBoolean(),
                CommonId = r[7].AsNullableInt32(),
                SourceId = r[8].AsString(),
                CurrentChangeId = new RandomSequence(r[9].AsInt32(), r[10].AsInt32()),
                Other = ReadOther(r[11])
            };
        }

        private static ExpandoObject ReadOther(object value)
        {
            // A null column gives an empty object rather than null.
            return JsonConvert.DeserializeObject<ExpandoObject>(value.AsString() ?? "{}", JsonSettings.Default);
        }
    }
}
