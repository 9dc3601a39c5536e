/*
 * Applies group edits to a timeline. Each method hands _timelineEntityService.UpdateAsync a
 * callback that asks GroupServiceChangeGenerator for the change records. That callback receives
 * the change-id source and token that UpdateAsync supplies. The whole update is wrapped in
 * TimelineEntityHelper.CreateTimelineEntityUpdateResult. This class only routes the generated
 * changes into the update and returns its outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
    public class GroupService
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly GroupServiceChangeGenerator _groupServiceChangeGenerator;

        public GroupService(TimelineEntityService timelineEntityService, GroupServiceChangeGenerator groupServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _groupServiceChangeGenerator = groupServiceChangeGenerator;
        }

        /// <summary>
        /// Uses the generator's overload without a merge flag, which passes merge as false. Setting
        /// a group's key to one another group already holds therefore throws instead of merging the
        /// two groups.
        /// </summary>
        public async Task<TimelineEntityUpdateResult> UpdateGroupsAsync(Timeline timeline, IReadOnlyDictionary<int, EntityValues> updatedValues, CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(timeline,
                    (getNextChangeId, ct) => _groupServiceChangeGenerator.UpdateGroupsAsync(timeline, updatedValues,
                        getNextChangeId, ct), cancellationToken).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Unlike ChangeGroupFolderAsync, the update result is awaited and discarded, so callers
        /// get no TimelineEntityUpdateResult back.
        /// </summary>
        public async Task RenameGroupAsync(Timeline timeline, int[] groupIds, string newName, CancellationToken cancellationToken)
        {
            await UpdateGroupsAsync(timeline,
                    (getNextChangeId, ct) =>
                        _groupServiceChangeGenerator.RenameGroupAsync(timeline, groupIds, newName, getNextChangeId, ct),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<TimelineEntityUpdateResult> ChangeGroupFolderAsync(Timeline timeline, int[] groupIds, int? folderId, CancellationToken cancellationToken)
        {
            return await UpdateGroupsAsync(timeline,
                    (getNextChangeId, ct) => _groupServiceChangeGenerator.ChangeGroupsFolderAsync(timeline,
                        groupIds, folderId, getNextChangeId, ct),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Shared path for rename and folder changes. getChangesToAddAsync is not called here; it
        /// is passed to UpdateAsync, and its signature requires the caller to supply the id source
        /// and token.
        /// </summary>
        private async Task<TimelineEntityUpdateResult> UpdateGroupsAsync(Timeline timeline,
            Func<Func<RandomSequence>, CancellationToken, Task<Change[]>> getChangesToAddAsync,
            CancellationToken cancellationToken)
        {
            return await TimelineEntityHelper.CreateTimelineEntityUpdateResult(async () =>
            {
                await _timelineEntityService.UpdateAsync(timeline, getChangesToAddAsync, cancellationToken)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }
    }
}
