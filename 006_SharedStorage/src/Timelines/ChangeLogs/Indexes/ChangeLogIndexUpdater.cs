/*
 * Runs one background loop that pulls updates from the scheduler and applies them through the
 * timeline index service until stopped. For each update it loads the timeline when a key is given,
 * reads the current index, chooses a sequence limit and the last commit, and asks for an updated
 * index. An update is requeued when the index advanced, when it was cancelled mid-way, or after a
 * failure, which is followed by a 5 second pause. StopAsync does nothing unless Start ran first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes {
  public class ChangeLogIndexUpdater {
    private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;
    private readonly ITimelineService _timelineService;
    private readonly ITimelineIndexService _timelineIndexService;
    private readonly ITimelineDatabase _timelineDatabase;
    /// <summary>
    /// Shared by the loop; once cancelled, Start refuses to run again.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private Task _task;
    private static readonly TimeSpan FailedUpdateRetryDelay = TimeSpan.FromSeconds(5);

    public ChangeLogIndexUpdater(ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler,
      ITimelineService timelineService, ITimelineIndexService timelineIndexService, ITimelineDatabase timelineDatabase) {
      _changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
      _timelineService = timelineService;
      _timelineIndexService = timelineIndexService;
      _timelineDatabase = timelineDatabase;
    }


    public void Start() {
      if (_task != null || _cancellationTokenSource.IsCancellationRequested) {
        throw new InvalidOperationException("Can only start once.");
      }

      _task = ExecuteScheduledUpdatesAsync(_cancellationTokenSource.Token);
    }

    public async Task StopAsync(CancellationToken cancellationToken) {
      if (_task == null) {
        return;
      }

      _cancellationTokenSource.Cancel();
      // Waits for the loop to end, or gives up when the caller's token fires, which then throws on
      // the next line.
      await Task.WhenAny(_task, Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken));
      cancellationToken.ThrowIfCancellationRequested();

      try {
        // The loop only ends by throwing, normally with OperationCanceledException, so any
        // exception here is logged rather than propagated.
        await _task;
      } catch (Exception ex) {
        ApplicationLog.WriteError(ex);
      }
    }

    private async Task ExecuteScheduledUpdatesAsync(CancellationToken cancellationToken) {
      while (true) {
        using (Profiler.NewTask("ChangeLogIndexUpdater.ExecuteScheduledUpdatesAsync")) {
          ScheduledChangeLogIndexUpdate scheduledUpdate;
          {
            cancellationToken.ThrowIfCancellationRequested();
            scheduledUpdate = await _changeLogIndexUpdateScheduler.GetNextScheduledUpdateAsync(cancellationToken)
              .ConfigureAwait(false);
          }

          try {
            Timeline timeline = scheduledUpdate.TimelineKey != null
              ? await _timelineService.GetTimelineAsync(scheduledUpdate.TimelineKey, cancellationToken).ConfigureAwait(false)
              : null;
            ChangeLogIndex index = await _timelineIndexService
              .GetIndexAsync(scheduledUpdate.ChangeLogKey, scheduledUpdate.IndexName, cancellationToken)
              .ConfigureAwait(false);

            // Without a timeline, or when forced, no limit is passed so the index may reach the
            // latest change; otherwise ChangeLogIndexes supplies the default maximum sequence.
            int? maxSequence = timeline != null && !scheduledUpdate.ForceUpdateToLastChange
              ? ChangeLogIndexes.GetDefaultMaxSequence(scheduledUpdate.IndexName, scheduledUpdate.ChangeLogKey, timeline)
              : (int?) null;

            // The last commit comes from the loaded timeline's change logs, or from the database
            // when there is no timeline.
            ChangeLog lastCommit = timeline != null
              ? timeline.GetChangeLogs().FirstOrDefault(cl => cl.ChangeLogKey == scheduledUpdate.ChangeLogKey)
              : await _timelineDatabase.GetChangeLogAsync(scheduledUpdate.ChangeLogKey, cancellationToken)
                .ConfigureAwait(false);
            ChangeLogIndex updatedIndex = await _timelineIndexService.UpdateIndexAsync(scheduledUpdate.IndexName, index,
              scheduledUpdate.ChangeLogKey, lastCommit, scheduledUpdate.Schema, maxSequence, cancellationToken)
              .ConfigureAwait(false);

            // A changed timestamp means this pass made progress and more may remain, so the update
            // is requeued until a pass leaves the timestamp unchanged. Requeuing goes through
            // Schedule, so an equal entry already queued turns it into a no-op.
            if (!Equals(updatedIndex?.Timestamp, index?.Timestamp)) {
              // Index still needs updating.
              _changeLogIndexUpdateScheduler.Schedule(scheduledUpdate);
            }
          } catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken) {
            // Requeues before rethrowing so the work is kept; the rethrow ends the loop.
            _changeLogIndexUpdateScheduler.Schedule(scheduledUpdate);
            throw;
          } catch (Exception ex) {
            ApplicationLog.WriteError(ex);
            _changeLogIndexUpdateScheduler.Schedule(scheduledUpdate);
            // Cancellation during this delay throws outside the try and also ends the loop.
            await Task.Delay(FailedUpdateRetryDelay, cancellationToken).ConfigureAwait(false);
          }
        }
      }
    }
  }
}
