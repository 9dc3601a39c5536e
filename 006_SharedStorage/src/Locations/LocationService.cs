/*
 * Exposes the location-group rename as a service call that yields feedback instead of a raw change
 * list. The request goes to LocationServiceChangeGenerator, whose changes are applied through
 * TimelineEntityService.UpdateAsync, and TimelineEntityHelper wraps the outcome as a feedback
 * result. UpdateAsync hands the change-id generator, the entity-id generator and a cancellation
 * token to the callback, so the generator draws its ids from the same update that stores its
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Locations
{
    public class LocationService
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly LocationServiceChangeGenerator _locationServiceChangeGenerator;

        public LocationService(TimelineEntityService timelineEntityService, LocationServiceChangeGenerator locationServiceChangeGenerator)
        {
            _timelineEntityService = timelineEntityService;
            _locationServiceChangeGenerator = locationServiceChangeGenerator;
        }

        /// <summary>
        /// Runs the change generator inside one timeline update and wraps the outcome as feedback.
        /// activitySelector picks the activities that stay with the renamed location; with
        /// assertAllActivitiesInRange set, a partial selection throws instead of splitting the
        /// group.
        /// </summary>
        public async Task<TimelineEntityUpdateFeedbackResult> UpdateLocationGroupAsync(Timeline timeline, int groupId, string newName,
            Func<ActivityReportActivity, bool> activitySelector, bool assertAllActivitiesInRange, KeyValuePair<string, object>[] fieldUpdates, CancellationToken cancellationToken)
        {
            // All request arguments are captured in a closure. The generator runs only when the
            // update invokes the callback, and it receives that update's ct rather than the outer
            // cancellationToken.
            return await UpdateGroupsAsync(timeline,
                async (getNextChangeId, getNextEntityId, ct) => await _locationServiceChangeGenerator.UpdateLocationGroupAsync(
                        timeline,
                        groupId, newName,
                        activitySelector, assertAllActivitiesInRange, fieldUpdates,
                        getNextChangeId, getNextEntityId, ct)
                    .ConfigureAwait(false), cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Takes the change producer as a callback so that id allocation, storing and feedback
        /// wrapping stay in one place, whatever changes the producer builds.
        /// </summary>
        private async Task<TimelineEntityUpdateFeedbackResult> UpdateGroupsAsync(
            Timeline timeline,
            Func<Func<RandomSequence>, Func<int>, CancellationToken, Task<Change[]>> getChangesToAddAsync,
            CancellationToken cancellationToken)
        {
            // The outer lambda defers the whole UpdateAsync call, so
            // CreateTimelineEntityUpdateFeedbackResult receives the update as a delegate to
            // invoke. The inner lambda only forwards the update's id generators and token.
            return await TimelineEntityHelper.CreateTimelineEntityUpdateFeedbackResult(
                async () => await _timelineEntityService.UpdateAsync(timeline,
                    async (getNextChangeId, getNextEntityId, ct) => await getChangesToAddAsync(getNextChangeId, getNextEntityId, ct).ConfigureAwait(false),
                    cancellationToken)
                    .ConfigureAwait(false)).ConfigureAwait(false);
        }
    }
}
