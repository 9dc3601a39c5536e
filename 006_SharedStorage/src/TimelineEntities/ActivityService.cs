/*
 * Deletes activities from a timeline and undoes recent changes to it. Both delete overloads hand a
 * callback to the entity service's UpdateAsync, which supplies id generators. The change generator
 * builds the delete changes with those ids, and the entity service's result is returned as is.
 * Undo works differently. It asks the generator for undo changes, tags them with the current
 * system and device environment, and appends them through the timeline service.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Intervals;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.TimelineEntities
{
    public class ActivityService
    {
        private readonly TimelineEntityService _timelineEntityService;
        private readonly ActivityServiceChangeGenerator _activityServiceChangeGenerator;
        private readonly ITimelineService _timelineService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public ActivityService(TimelineEntityService timelineEntityService, ActivityServiceChangeGenerator activityServiceChangeGenerator, ITimelineService timelineService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineEntityService = timelineEntityService;
            _activityServiceChangeGenerator = activityServiceChangeGenerator;
            _timelineService = timelineService;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Deletes by activity id. The callback gets only a change-id source, which it passes to
        /// the generator together with the ids.
        /// </summary>
        public Task<Tuple<Timeline, Change[]>> DeleteActivitiesAsync(Timeline timeline, int[] activityIds, CancellationToken cancellationToken)
        {
            return _timelineEntityService.UpdateAsync(timeline, (getNextChangeId, ct) =>
                _activityServiceChangeGenerator.DeleteActivitiesAsync(timeline, activityIds, getNextChangeId, ct), cancellationToken);
        }

        /// <summary>
        /// Deletes by time selections. This callback also gets an entity-id source, which is passed
        /// on to the generator.
        /// </summary>
        public Task<Tuple<Timeline, Change[]>> DeleteActivitiesAsync(Timeline timeline,
            Interval<DateTime>[] selections, CancellationToken cancellationToken)
        {
            return _timelineEntityService.UpdateAsync(timeline, (getNextChangeId, getNextEntityId, ct) =>
                _activityServiceChangeGenerator.DeleteActivitiesAsync(timeline, selections, getNextChangeId, getNextEntityId, ct), cancellationToken);
        }

        public async Task UndoLastChangesAsync(Timeline timeline, RandomSequenceRange changeRange, CancellationToken cancellationToken)
        {
            var undoChanges = await _activityServiceChangeGenerator.CreateUndoChangesAsync(timeline, changeRange, cancellationToken).ConfigureAwait(false);
            
            // An empty undo set writes nothing and skips reading device information.
            if (!undoChanges.Any())
            {
                return;
            }

            var systemInfo = SystemInfo.Current;

            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);

            var systemEnvironment = SystemEnvironment.CreateCurrent(systemInfo, deviceInfo);

            // The flag tells the timeline service whether the current environment's id matches the
            // environment recorded on the timeline.
            await _timelineService.AddChangesAsync(timeline, undoChanges, null, systemEnvironment, systemEnvironment.EnvironmentId == timeline.EnvironmentId,
                cancellationToken).ConfigureAwait(false);
        }
    }
}
