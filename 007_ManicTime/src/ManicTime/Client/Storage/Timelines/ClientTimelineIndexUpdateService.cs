/*
 * Keeps the change-log indexes of cached timelines up to date in the background.
 * ClientChangeLogIndexes says which indexes count as real-time for each change-log type. Start
 * launches a loop that loads all stored index records and groups them by change-log key. For each
 * timeline's public, private and undo change logs, the loop asks ITimelineIndexService whether
 * each real-time index needs an update and passes the update to ChangeLogIndexUpdateScheduler;
 * stored indexes missing from the valid list are scheduled as well. Each pass then waits for a
 * timeline-cache update or one minute, whichever comes first. StopAsync cancels the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using Newtonsoft.Json;
using Shared.Storage.Reporting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

namespace ManicTime.Client.Storage.Timelines
{
    public static class ClientChangeLogIndexes
    {
        /// <summary>
        /// Public change logs get every valid public index, private ones only the entity-key index,
        /// and merge and undo none.
        /// </summary>
        private static readonly Dictionary<ChangeLogType, string[]> AllRealTime = new Dictionary<ChangeLogType, string[]>
        {
            { ChangeLogType.Public, ChangeLogIndexes.GetAllValid(ChangeLogType.Public) },
            { ChangeLogType.Private, new[] { ChangeLogEntityKeyIndex.Name } },
            { ChangeLogType.Merge, new string[0] },
            { ChangeLogType.Undo, new string[0] },
        };

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a change-log type that is not in
        /// the map.
        /// </summary>
        public static string[] GetAllRealTime(ChangeLogType changeLogType)
        {
            return AllRealTime[changeLogType];
        }
    }

    public class ClientTimelineIndexUpdateService
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IChangeLogIndexDatabase _changeLogIndexDatabase;
        private readonly IObservable<TimelineCacheUpdated> _timelineCacheUpdatedObservable;
        private readonly ITimelineIndexService _timelineIndexService;
        private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;
        /// <summary>
        /// Set only by Start; while it is null, StopAsync returns without doing anything.
        /// </summary>
        private Task _updaterTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public ClientTimelineIndexUpdateService(
            ITimelineCache timelineCache,
            IChangeLogIndexDatabase changeLogIndexDatabase,
            IObservable<TimelineCacheUpdated> timelineCacheUpdatedObservable,
            ITimelineIndexService timelineIndexService,
            ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler
        )
        {
            _timelineCache = timelineCache;
            _changeLogIndexDatabase = changeLogIndexDatabase;
            _timelineCacheUpdatedObservable = timelineCacheUpdatedObservable;
            _timelineIndexService = timelineIndexService;
            _changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
        }

        public void Start()
        {
            // The loop is started without being awaited and runs until its token is cancelled by
            // StopAsync.
            _updaterTask = StartUpdatingRealTimeIndexesAsync(_cancellationTokenSource.Token);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_updaterTask == null)
            {
                return;
            }
            _cancellationTokenSource.Cancel();
            // Task.Delay(-1) never finishes on its own, so this waits for the loop to end unless
            // the caller's token cuts the wait short; the check that follows then throws.
            await Task.WhenAny(_updaterTask, Task.Delay(-1, cancellationToken));

            cancellationToken.ThrowIfCancellationRequested();
        }

        private async Task StartUpdatingRealTimeIndexesAsync(CancellationToken cancellationToken)
        {
            // One waiter is created for the life of the loop and reset after each wait.
            var timelineCacheUpdateWaiter = new TimelineCacheUpdateWaiter(_timelineCacheUpdatedObservable);

            while (true)
            {
                try
                {
                    using (Profiler.Task("ClientTimelineIndexUpdateService.UpdateRealTimeIndexes"))
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        var timelines = _timelineCache.Timelines;

                        // For example, three stored records with two keys become a dictionary of
                        // two entries; each entry holds an array of that key's records.
                        var indexesByChangeLog = (await _changeLogIndexDatabase.GetChangeLogIndexesAsync(cancellationToken).ConfigureAwait(false))
                            .GroupBy(cli => cli.ChangeLogKey)
                            .ToDictionary(g => g.Key, g => g.ToArray());

                        foreach (var timeline in timelines)
                        {
                            // A change log with no stored records gets the shared empty array, so
                            // each of its real-time indexes is looked up as null.
                            var publicChangeLogIndexes = indexesByChangeLog.GetValueOrDefault(timeline.PublicChangeLogKey);
                            ScheduleChangeLogIndexUpdates(timeline.PublicChangeLog, ChangeLogType.Public, timeline, publicChangeLogIndexes ?? NoChangeLogIndexes);

                            // A timeline may have no private change log, and then that log is
                            // skipped.
                            if (timeline.PrivateChangeLog != null)
                            {
                                var privateChangeLogIndexes = indexesByChangeLog.GetValueOrDefault(timeline.PrivateChangeLogKey);
                                ScheduleChangeLogIndexUpdates(timeline.PrivateChangeLog, ChangeLogType.Private, timeline, privateChangeLogIndexes ?? NoChangeLogIndexes);
                            }
                            foreach (var undoChangeLog in timeline.UndoChangeLogs)
                            {
                                var undoLogIndexes = indexesByChangeLog.GetValueOrDefault(undoChangeLog.ChangeLogKey);
                                ScheduleChangeLogIndexUpdates(undoChangeLog, ChangeLogType.Undo, timeline, undoLogIndexes ?? NoChangeLogIndexes);
                            }
                        }

                        using (Profiler.Task("Wait"))
                        {
                            // If the token is cancelled, the delay ends and WhenAny returns
                            // without throwing; the check at the top of the next pass then ends
                            // the loop.
                            await Task.WhenAny(timelineCacheUpdateWaiter.Wait(), Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
                        }

                        // Clears the update signal, so the next wait blocks until a new cache
                        // update arrives or the minute runs out.
                        timelineCacheUpdateWaiter.Reset();
                    }
                }
                catch (OperationCanceledException ex) when (ex.CancellationToken == cancellationToken)
                {
                    throw;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        /// <summary>
        /// One shared empty array stands in for change logs that have no stored index records.
        /// </summary>
        private static readonly ChangeLogIndex[] NoChangeLogIndexes = new ChangeLogIndex[0];

        private void ScheduleChangeLogIndexUpdates(ChangeLog changeLog, ChangeLogType changeLogType, Timeline timeline, ChangeLogIndex[] indexes)
        {
            var realTimeIndexes = ClientChangeLogIndexes.GetAllRealTime(changeLogType);
            foreach (var indexName in realTimeIndexes)
            {
                // Null when no record for this index name is stored yet; ShouldUpdateIndex
                // receives that null as is.
                var index = indexes.FirstOrDefault(cli => cli.IndexName == indexName);
                // The default maximum sequence depends on the index name, the change-log key and
                // the timeline, and ShouldUpdateIndex compares against it.
                var maxSequence = ChangeLogIndexes.GetDefaultMaxSequence(indexName, changeLog.ChangeLogKey, timeline);
                var shouldUpdateIndex = _timelineIndexService.ShouldUpdateIndex(index, changeLog, maxSequence);
                if (shouldUpdateIndex)
                {
                    _changeLogIndexUpdateScheduler.Schedule(indexName, changeLog.ChangeLogKey, changeLogType, timeline.TimelineKey, timeline.Schema, false);
                }
            }

            // In a second pass, every stored index whose name is not among the valid indexes for
            // this change-log type is scheduled too. For example, a stored private index with an
            // unlisted name is scheduled on every loop pass.
            var allValid = ChangeLogIndexes.GetAllValid(changeLogType);
            foreach (var index in indexes ?? Enumerable.Empty<ChangeLogIndex>())
            {
                if (!allValid.Contains(index.IndexName))
                {
                    _changeLogIndexUpdateScheduler.Schedule(index.IndexName, changeLog.ChangeLogKey, changeLogType, timeline.TimelineKey, timeline.Schema, false);
                }
            }
        }
    }
}
