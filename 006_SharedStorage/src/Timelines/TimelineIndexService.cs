/*
 * Maintains derived indexes over the committed range of a timeline change log and lets callers
 * wait until an index reaches a given sequence. UpdateIndexAsync finds an updater by index name
 * and uses ShouldUpdateIndex to skip indexes that are already current. It deletes or rebases an
 * index whose first change no longer matches the committed range, then reads the next changes from
 * the timeline database and passes them to the updater. Deletions are announced through the
 * saved-event observer, and WaitForChangeLogIndexAsync listens on the matching observable for
 * saves.
 */
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineIndexService : ITimelineIndexService
    {
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly IChangeLogIndexDatabase _changeLogIndexDatabase;

        private readonly Dictionary<string, IChangeLogIndexUpdater> _indexUpdaters;
        private readonly IObserver<ChangeLogIndexSaved> _changeLogIndexSavedObserver;
        private readonly IObservable<ChangeLogIndexSaved> _changeLogIndexSavedObservable;

        /// <summary>
        /// Pending index updates keyed by string; StopIndexingAsync awaits every task held here.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimelineIndexUpdate> _updateTasks =
            new ConcurrentDictionary<string, TimelineIndexUpdate>();

        private readonly CancellationTokenSource _cancellationTokenSource =
            new CancellationTokenSource();

        private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;

        public TimelineIndexService(
            ITimelineDatabase timelineDatabase,
            IChangeLogIndexDatabase changeLogIndexDatabase,
            IEnumerable<IChangeLogIndexUpdater> indexUpdaters,
            IObserver<ChangeLogIndexSaved> changeLogIndexSavedObserver,
            IObservable<ChangeLogIndexSaved> changeLogIndexSavedObservable,
            ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler)
        {
            _timelineDatabase = timelineDatabase;
            _changeLogIndexDatabase = changeLogIndexDatabase;
            // Index names are matched case-insensitively, so "Tags" and "tags" find the same
            // updater; two updaters with equal names make ToDictionary throw in the constructor.
            _indexUpdaters = indexUpdaters.ToDictionary(iu => iu.IndexName, StringComparer.OrdinalIgnoreCase);
            _changeLogIndexSavedObserver = changeLogIndexSavedObserver;
            _changeLogIndexSavedObservable = changeLogIndexSavedObservable;
            _changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
        }

        public bool ShouldUpdateIndex(
            ChangeLogIndex index,
            ChangeLog changeLog,
            int? maxSequence)
        {
            // With no index yet, one is built only if there are committed changes and maxSequence
            // does not stop before the first one, e.g. From at 10 with maxSequence 5 gives false
            // and with 12 gives true.
            if (index == null)
            {
                return changeLog?.CommitedRange != null && (maxSequence == null || maxSequence.Value >= changeLog.CommitedRange.From.Sequence);
            }

            // The index still starts at the committed start, so it only needs work if it stops
            // short of To and maxSequence permits going past its last change, e.g. last 20 with
            // maxSequence 20 gives false.
            if (changeLog?.CommitedRange != null && index.FirstIndexedChangeId.Equals(changeLog.CommitedRange.From))
            {
                return !index.LastIndexedChangeId.Equals(changeLog.CommitedRange.To) && (maxSequence == null || maxSequence.Value > index.LastIndexedChangeId.Sequence);
            }

            // The index's first change differs from the committed start, or nothing is committed;
            // UpdateIndexAsync must rebase or delete it.
            return true;
        }

        public async Task<ChangeLogIndex> UpdateIndexAsync(
            string indexName,
            ChangeLogIndex index,
            string changeLogKey,
            ChangeLog changeLog,
            ChangeLogSchema schema,
            int? maxSequence,
            CancellationToken cancellationToken)
        {
            if (!_indexUpdaters.TryGetValue(indexName, out var changeLogIndexUpdater))
            {
                throw new ArgumentException($"Index updater not found for index '{indexName}'.");
            }

            if (!ShouldUpdateIndex(index, changeLog, maxSequence))
            {
                return index;
            }

            if (index != null)
            {
                bool shouldDelete;
                // No committed changes remain, so the existing index covers nothing valid.
                if (changeLog?.CommitedRange == null)
                {
                    shouldDelete = true;
                }
                else if (changeLog.CommitedRange.From.Sequence > index.FirstIndexedChangeId.Sequence)
                {
                    // The committed start moved forward past the index's first change; the updater
                    // may trim the index to the new start and keep its last change, and a null
                    // result means it could not.
                    var updatedChangeLogIndex = await changeLogIndexUpdater
                        .UpdateWithNewCommitedFromAsync(index, index.SetFirstAndLastIndexedChange(changeLog.CommitedRange.From, index.LastIndexedChangeId), cancellationToken)
                        .ConfigureAwait(false);

                    if (updatedChangeLogIndex != null)
                    {
                        return updatedChangeLogIndex;
                    }

                    shouldDelete = true;
                }
                else
                {
                    // A start at a lower sequence, or the same sequence with a different id,
                    // cannot be rebased; only an exact match keeps the index and extends it below.
                    shouldDelete = !changeLog.CommitedRange.From.Equals(index.FirstIndexedChangeId);
                }

                if (shouldDelete)
                {
                    await _changeLogIndexDatabase
                        .DeleteChangeLogIndexAsync(changeLogKey, indexName, index.Timestamp, cancellationToken)
                        .ConfigureAwait(false);

                    // Subscribers such as WaitForChangeLogIndexAsync learn of the removal, and
                    // null tells the caller that no index exists now.
                    _changeLogIndexSavedObserver.OnNext(ChangeLogIndexSaved.Deleted(index.ChangeLogKey, index.IndexName));

                    return null;
                }
            }

            // With no index the null from ?. carries through + 1 and the read starts at the
            // committed start; both paths rely on CommitedRange being non-null, which the checks
            // above ensure. E.g. last indexed 41, To 100 and maxSequence 60 read sequences 42 to
            // 60.
            var nextChangeId = index?.LastIndexedChangeId.Sequence + 1 ?? changeLog.CommitedRange.From.Sequence;
            var lastSequence = Math.Min(changeLog.CommitedRange.To.Sequence, maxSequence ?? int.MaxValue);
            var changes = await _timelineDatabase
                .GetChangesAsync(changeLog.ChangeLogKey, nextChangeId, lastSequence, 1000, cancellationToken)
                .ConfigureAwait(false);

            if (changes.Any())
            {
                // A new index spans the first to the last change read; an existing one keeps its
                // first change and moves its last forward before the updater applies the changes.
                index = index == null
                    ? ChangeLogIndex.CreateNew(changeLog.ChangeLogKey, indexName, changes.First().ChangeId, changes.Last().ChangeId)
                    : index.SetLastIndexedChange(changes.Last().ChangeId);

                index = await changeLogIndexUpdater
                    .UpdateAsync(index, schema, changes, cancellationToken)
                    .ConfigureAwait(false);
            }

            // If no changes were read, the index is returned unchanged, which can still be null.
            return index;
        }

        public async Task<ChangeLogIndex> WaitForChangeLogIndexAsync(
            string changeLogKey,
            string indexName,
            int minChangeSequence,
            TimeSpan waitTimeout,
            CancellationToken cancellationToken)
        {
            var syncRoot = new object();
            SemaphoreSlim semaphore = new SemaphoreSlim(0);

            ChangeLogIndex changeLogIndexFromEvents = null;
            try
            {
                changeLogIndexFromEvents = null;

                // The subscription starts before the database read, so a save that lands between
                // the read and the wait still releases the semaphore.
                using (var subscription = _changeLogIndexSavedObservable.Subscribe(e =>
                {
                    if (e.IndexName == indexName
                        && e.ChangeLogKey == changeLogKey
                        && e.ChangeLogIndexAfterSave?.LastIndexedChangeId?.Sequence >= minChangeSequence)
                    {
                        lock (syncRoot)
                        {
                            // The lock pairs with the finally block, so a late event never
                            // releases a semaphore that has already been disposed.
                            changeLogIndexFromEvents = e.ChangeLogIndexAfterSave;
                            semaphore?.Release();
                        }
                    }
                }))
                {
                    var changeLogIndex = await _changeLogIndexDatabase.GetChangeLogIndexAsync(changeLogKey, indexName, cancellationToken).ConfigureAwait(false);
                    if (changeLogIndex != null && changeLogIndex.LastIndexedChangeId?.Sequence >= minChangeSequence)
                    {
                        return changeLogIndex;
                    }

                    // On timeout WaitAsync returns false and the field is still null, so null is
                    // returned; cancellation throws instead.
                    await semaphore.WaitAsync(waitTimeout, cancellationToken).ConfigureAwait(false);
                    return changeLogIndexFromEvents;
                }
            }
            finally
            {
                lock (syncRoot)
                {
                    semaphore.Dispose();
                    // Setting the semaphore to null makes any callback that runs after disposal
                    // skip Release.
                    semaphore = null;
                }
            }
        }

        public Task<ChangeLogIndex> GetIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken)
        {
            return _changeLogIndexDatabase.GetChangeLogIndexAsync(changeLogKey, indexName, cancellationToken);
        }

        public async Task CollectIndexGarbageAsync(CancellationToken cancellationToken)
        {
            var indexes = await _changeLogIndexDatabase.GetChangeLogIndexesAsync(cancellationToken);
            // Returning early avoids loading every change log key when there are no indexes to
            // check.
            if (!indexes.Any())
            {
                return;
            }

            var changeLogKeys = (await _timelineDatabase.GetChangeLogKeysAsync(cancellationToken)).ToHashSet();
            foreach (var indexWithoutChangeLog in indexes.Where(i => !changeLogKeys.Contains(i.ChangeLogKey)))
            {
                // An index whose change log key no longer exists is passed to the scheduler with
                // null for the change log values.
                _changeLogIndexUpdateScheduler.Schedule(indexWithoutChangeLog.IndexName, indexWithoutChangeLog.ChangeLogKey, null, null, null, false);
            }
        }

        public async Task StopIndexingAsync()
        {
            // Cancelling signals running updates to stop before they are awaited.
            _cancellationTokenSource.Cancel();

            var updateTasks = _updateTasks.Values.Select(t => t.Task).ToArray();
            try
            {
                await Task.WhenAll(updateTasks);
            }
            catch
            {
                // Tasks that ended by cancellation have no Exception, so stopping succeeds quietly
                // unless at least one update failed, and then every failure is rethrown together.
                var failedTasksExceptions = updateTasks.Where(t => t.Exception != null)
                    .SelectMany(t => t.Exception.InnerExceptions)
                    .ToArray();

                if (failedTasksExceptions.Any())
                {
                    throw new AggregateException(failedTasksExceptions);
                }
            }
        }

        private async Task<bool> ChangeLogContainsChangeIdAsync(ChangeLog changeLog, RandomSequence changeId, CancellationToken cancellationToken)
        {
            if (!changeLog.CommitedRange.IsChangeInRange(changeId))
            {
                return false;
            }

            var actualChangeId = (await _timelineDatabase.GetChangeIdsAsync(changeLog.ChangeLogKey, new[] { changeId.Sequence }, cancellationToken).ConfigureAwait(false))
                .SingleOrDefault();

            return changeId.Equals(actualChangeId);
        }
    }
}
