/*
 * Reads a timeline's groups from the entity report database, then loads only the folders those
 * groups point to. Each GetGroupsAsync overload can first await the timeline service's activity
 * report wait. It then selects all groups, or the groups matching the given keys, or the groups
 * matching the given ids. It fills a new GroupReaderResult keyed by GroupId and finishes with
 * AddFoldersToResultAsync. Folders must be filled second because their ids come from the groups
 * just added.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Autofac;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema.Operations;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
    public class GroupReader
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public GroupReader(TimelineEntityService timelineEntityService, IActivityReportDatabase activityReportDatabase)
        {
            _timelineEntityService = timelineEntityService;
            _activityReportDatabase = activityReportDatabase;
        }

        public async Task<GroupReaderResult> GetGroupsAsync(
            Timeline timeline,
            bool waitForReport,
            CancellationToken cancellationToken)
        {
            // When waitForReport is false, the database is read as it stands, without awaiting the
            // report.
            if (waitForReport)
                await _timelineEntityService
                    .WaitForActivityReportAsync(timeline, cancellationToken)
                    .ConfigureAwait(false);

            // Groups are added with Dictionary.Add, so a GroupId returned twice by the query
            // throws ArgumentException rather than overwriting the first entry.
            var result = new GroupReaderResult();

            (await _activityReportDatabase.EntityReportDatabase
                .GetGroupsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false))
                .Each(g => result.Groups.Add(g.GroupId, g));

            // This must run after Groups is filled, since the folder ids to load are read from
            // those groups.
            await AddFoldersToResultAsync(timeline.PublishKey, result, cancellationToken)
                .ConfigureAwait(false);

            return result;
        }
        /// <summary>
        /// Same flow as the first overload, but the query is limited to the given group keys.
        /// </summary>
        public async Task<GroupReaderResult> GetGroupsAsync(
            Timeline timeline,
            string[] groupKeys,
            bool waitForReport,
            CancellationToken cancellationToken)
        {
            if (waitForReport)
                await _timelineEntityService
                    .WaitForActivityReportAsync(timeline, cancellationToken)
                    .ConfigureAwait(false);

            var result = new GroupReaderResult();

            (await _activityReportDatabase.EntityReportDatabase
                .GetGroupsAsync(timeline.PublishKey, groupKeys, cancellationToken).ConfigureAwait(false))
                .Each(g => result.Groups.Add(g.GroupId, g));

            await AddFoldersToResultAsync(timeline.PublishKey, result, cancellationToken)
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Same flow again, limited to the given group ids.
        /// </summary>
        public async Task<GroupReaderResult> GetGroupsAsync(
            Timeline timeline,
            int[] groupIds,
            bool waitForReport,
            CancellationToken cancellationToken)
        {
            if (waitForReport)
                await _timelineEntityService
                    .WaitForActivityReportAsync(timeline, cancellationToken)
                    .ConfigureAwait(false);

            var result = new GroupReaderResult();

            (await _activityReportDatabase.EntityReportDatabase
                .GetGroupsAsync(timeline.PublishKey, groupIds, cancellationToken).ConfigureAwait(false))
                .Each(g => result.Groups.Add(g.GroupId, g));

            await AddFoldersToResultAsync(timeline.PublishKey, result, cancellationToken)
                .ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Collects the distinct FolderId of every group that has one and loads those folders by
        /// publish key. For example, groups with folder ids 3, 3, null and 7 give the query [3, 7].
        /// </summary>
        private async Task AddFoldersToResultAsync(string timelinePublishKey, GroupReaderResult result, CancellationToken cancellationToken)
        {
            var folderIds = result.Groups.Values.Where(g => g.FolderId.HasValue)
                .Select(g => g.FolderId.Value)
                .Distinct()
                .ToArray();

            // When no group has a folder, the query is skipped and Folders stays empty.
            if (folderIds.Any())
            {
                (await _activityReportDatabase.EntityReportDatabase
                    .GetFoldersAsync(timelinePublishKey, folderIds, cancellationToken)
                    .ConfigureAwait(false))
                    .Each(f => result.Folders.Add(f.FolderId, f));
            }
        }
    }
}
