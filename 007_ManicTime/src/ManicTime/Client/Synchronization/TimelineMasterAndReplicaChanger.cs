/*
 * Switches this device's own timelines between master and replica so that they match the server
 * timeline settings. A local timeline that is a replica (it has a private change log) but is
 * covered by no server timeline becomes master. A local master that is covered becomes a replica.
 * Each pass of the loop rereads the settings, picks the first timeline that needs a change, locks
 * it, checks again on the locked copy and converts it. Passes repeat until no timeline needs a
 * change. A single async lock keeps whole checks from overlapping.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.AppSettings.Settings;
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.DeviceInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Locking;
using System.Linq;
namespace ManicTime.Client.Synchronization
{
  public class TimelineMasterAndReplicaChanger
  {
    private readonly GlobalAppSettings _appSettings;
    private readonly ITimelineCache _timelineCache;
    private readonly ITimelineService _timelineService;
    private readonly TimelineLockService _timelineLockService;
    private readonly IDeviceInfoReader _deviceInfoReader;
    /// <summary>
    /// Held for the whole CheckTimelinesAsync run, so two concurrent calls cannot pick and convert
    /// the same timeline at once.
    /// </summary>
    private readonly AsyncLock _asyncLock = new AsyncLock();

    public TimelineMasterAndReplicaChanger(GlobalAppSettings appSettings, ITimelineCache timelineCache, ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader)
    {
      _appSettings = appSettings;
      _timelineCache = timelineCache;
      _timelineService = timelineService;
      _timelineLockService = timelineLockService;
      _deviceInfoReader = deviceInfoReader;
    }

    public async Task CheckTimelinesAsync(CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();

      using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
      {
        // Blocks on the device info call; only timelines whose EnvironmentId equals this id are
        // ever converted.
        var deviceEnvironmentId = _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result.EnvironmentId;

        Timeline timelineToChangeToMaster, timelineToChangeToReplica;
        while (true)
        {
          // With no server configured the array is empty, so Any is false: every local replica
          // then qualifies for master and no timeline qualifies for replica.
          var serverTimelines = _appSettings.GetSnapshot().GetServer()?.Timelines ?? new SettingsServerTimeline[0];
          timelineToChangeToMaster = _timelineCache.Timelines.FirstOrDefault(t => ShouldChangeToMaster(t, deviceEnvironmentId, serverTimelines));
          // Replica candidates are searched only when no master candidate exists, so all pending
          // changes to master happen before any change to replica.
          timelineToChangeToReplica = timelineToChangeToMaster == null ? _timelineCache.Timelines.FirstOrDefault(t => ShouldChangeToReplica(t, deviceEnvironmentId, serverTimelines)) : null;
          if (timelineToChangeToMaster == null && timelineToChangeToReplica == null)
            break;

          // The cached timeline may be stale, so it is locked by key with a 5 second timeout and
          // the decision is made again on the locked copy.
          using (var timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync((timelineToChangeToMaster ?? timelineToChangeToReplica).TimelineKey, lockTimeout: TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
          {
            // If neither check passes on the locked copy, the lock is released and the loop scans
            // the cache again.
            if (ShouldChangeToMaster(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
            {
              await _timelineService.ChangeTimelineToMasterAsync(timelineLock.Timeline.TimelineKey, timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);
              continue;
            }
            if (ShouldChangeToReplica(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
            {
              await _timelineService.ChangeTimelineToReplicaAsync(timelineLock.Timeline.TimelineKey, timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);
              continue;
            }
          }
        }
      }
    }

    /// <summary>
    /// Example: a local timeline with a private change log, while the server settings list no
    /// timeline covering it with home Device, becomes master.
    /// </summary>
    private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
    {
      return timeline.EnvironmentId == deviceEnvironmentId
             && timeline.PrivateChangeLog != null
             && !serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
    }

    /// <summary>
    /// The mirror of ShouldChangeToMaster: a local master (no private change log) that at least one
    /// server timeline covers with home Device.
    /// </summary>
    private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
    {
      return timeline.EnvironmentId == deviceEnvironmentId
             && timeline.PrivateChangeLog == null
             && serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
    }
  }
}
