/*
 * Keeps a priority-ordered queue of pending change log index updates and hands them one at a time
 * to an asynchronous consumer. Schedule either drops a new request, or removes a matching queued
 * entry for the same index and change log and inserts the new one by priority. A semaphore signals
 * that the queue holds work. It is released when the queue goes from empty to one item, and by
 * GetNextScheduledUpdateAsync after each removal that leaves items behind. All list access happens
 * under one lock.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes {
  public class ChangeLogIndexUpdateScheduler {
    private readonly object _syncRoot = new object();
    private readonly List<ScheduledChangeLogIndexUpdate> _scheduledUpdates = new List<ScheduledChangeLogIndexUpdate>();
    /// <summary>
    /// Starts at zero so a consumer blocks until the first update arrives; it is released only when
    /// the queue becomes non-empty or stays non-empty after a removal.
    /// </summary>
    private readonly SemaphoreSlim _scheduledUpdateReadySemaphore = new SemaphoreSlim(0);

    public void Schedule(string indexName, string changeLogKey, ChangeLogType? changeLogType, string timelineKey,
      ChangeLogSchema schema, bool forceUpdateToLastChange) {
      // Priority is computed here from the index name, change log type and schema before queuing.
      Schedule(new ScheduledChangeLogIndexUpdate(indexName, changeLogKey,
        timelineKey, schema, forceUpdateToLastChange, GetPriority(indexName, changeLogType, schema)));
    }

    public void Schedule(ScheduledChangeLogIndexUpdate update) {
      lock (_syncRoot) {
        int previousUpdateCount = _scheduledUpdates.Count;

        // An update is identified by index name plus change log key, and at most one entry per
        // pair is kept.
        for (int i = 0; i < _scheduledUpdates.Count; i++) {
          ScheduledChangeLogIndexUpdate scheduledUpdate = _scheduledUpdates[i];

          // Replace already scheduled updates with new data.
          if (scheduledUpdate.IndexName == update.IndexName &&
              scheduledUpdate.ChangeLogKey == update.ChangeLogKey) {
            // A queued entry is replaced only when the new one ranks higher or newly asks to force
            // to the last change. Otherwise the new request is dropped and the queued entry keeps
            // its place.
            if (update.Priority > scheduledUpdate.Priority ||
                (update.ForceUpdateToLastChange && !scheduledUpdate.ForceUpdateToLastChange)) {
              _scheduledUpdates.RemoveAt(i);
              break;
            } else {
              return;
            }
          }
        }

        // Find spot where to insert update based on priority.
        bool found = false;
        // Inserting before the first entry of strictly lower priority keeps the list in descending
        // order and keeps arrival order among equal priorities; e.g. queued priorities 14, 8, 0
        // plus a new 8 give 14, 8, 8, 0.
        for (int i = 0; i < _scheduledUpdates.Count; i++) {
          if (_scheduledUpdates[i].Priority < update.Priority) {
            _scheduledUpdates.Insert(i, update);
            found = true;
            break;
          }
        }

        if (!found) {
          // Put in the end of the queue.
          _scheduledUpdates.Add(update);
        }

        // The count was taken before any removal, so replacing the only queued item (1 → 0 → 1)
        // does not release a second time.
        if (previousUpdateCount == 0 && _scheduledUpdates.Count == 1) {
          _scheduledUpdateReadySemaphore.Release();
        }
      }
    }

    public async Task<ScheduledChangeLogIndexUpdate> GetNextScheduledUpdateAsync(CancellationToken cancellationToken) {
      using (Profiler.Task("ChangeLogIndexUpdateScheduler.GetNextScheduledUpdate")) {
        // Cancellation throws here, before anything is removed from the queue.
        await _scheduledUpdateReadySemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);

        lock (_syncRoot) {
          ScheduledChangeLogIndexUpdate next = _scheduledUpdates[0];

          _scheduledUpdates.RemoveAt(0);
          // Passes the signal on so the next call can proceed while entries remain.
          if (_scheduledUpdates.Count > 0) {
            _scheduledUpdateReadySemaphore.Release();
          }

          return next;
        }
      }
    }

    /// <summary>
    /// Adds independent weights: 8 for the entity key index, 4 for a public change log, 2 for the
    /// tag schema and 1 for the computer usage schema. For example, the entity key index on a
    /// public tag change log scores 8 + 4 + 2 = 14. A null schema adds nothing.
    /// </summary>
    private static int GetPriority(string indexName, ChangeLogType? changeLogType, ChangeLogSchema schema) {
      int priority = 0;

      if (indexName == ChangeLogEntityKeyIndex.Name) {
        priority += 8;
      }

      if (changeLogType == ChangeLogType.Public) {
        priority += 4;
      }

      if (schema?.Type.Name == ChangeLogSchemas.Tag.Type.Name) {
        priority += 2;
      }

      if (schema?.Type.Name == ChangeLogSchemas.ComputerUsage.Type.Name) {
        priority++;
      }

      return priority;
    }
  }
}
