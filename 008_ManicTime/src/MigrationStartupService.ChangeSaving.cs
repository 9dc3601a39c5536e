/*
 * Writes queued timeline changes to the target database in batches and adds small lookup and
 * filter helpers. SaveTimelineItemChangesAsync drains the queue into batches and serializes them
 * in parallel. It then restores batch order, saves each batch with its last change sequence number
 * in the caller's transaction, and counts activity changes. The nested classes wrap dictionaries
 * and arrays with named membership tests. Their collections are public fields that the class never
 * creates, so callers must assign them before use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;

using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Infrastructure;

using Shared.Storage.Databases;
using Shared.Storage.Timelines.ChangeLogs;

internal partial class MigrationStartupService : IStartupService
{
    public async Task<Tuple<int, int>> SaveTimelineItemChangesAsync(IDatabaseTransaction reportingDatabaseTransaction, string timelineKey, ConcurrentQueue<Change> changes, int maxRowCountPerTransaction, bool flushAll, int startCount, CancellationToken cancellationToken)
    {
        int affectedCount = startCount;
        int insertedRows = 0;
        var batches = new List<Change[]>();

        // Without flushAll, only full batches are taken, and a remainder smaller than
        // maxRowCountPerTransaction stays queued for a later call. With flushAll, the loop runs
        // until the queue is empty.
        while (changes.Count >= (flushAll ? 1 : maxRowCountPerTransaction))
        {
            // Once fewer than the maximum remain, each batch takes one change. With max 100, 250
            // queued and flushAll, this gives two batches of 100 and then 50 single-change
            // batches.
            batches.Add(changes.DequeueRange<Change>(changes.Count >= maxRowCountPerTransaction ? maxRowCountPerTransaction : 1).ToArray());
        }

        // Each batch gets its index before AsParallel, because parallel serialization does not
        // keep order. The OrderBy on that index puts the batches back in queue order before
        // saving.
        var targetChanges = batches
            .Select((a, i) => ChangeSelectors.Instance.IndexBatch(a, i))
            .AsParallel()
            .Select(a => ChangeSelectors.Instance.SerializeChanges(a))
            .OrderBy(a => ChangeSelectors.Instance.GetBatchIndex(a))
            .ToArray();

        foreach (var targetChange in targetChanges)
        {
            // The batch number continues from startCount and rises by one per saved batch. The
            // final value is returned so the next call can carry on the numbering.
            affectedCount++;
            await this.coreTargetDb.SaveChangeBatchAsync(reportingDatabaseTransaction, timelineKey, affectedCount, targetChange.Item3, cancellationToken).ConfigureAwait(false);

            // Stores the sequence of the batch's last change together with the same batch number,
            // in the same transaction as the batch itself.
            await this.coreTargetDb.SaveLastChangeLogNumAsync(reportingDatabaseTransaction, timelineKey, targetChange.Item2.Last().ChangeId.Sequence, affectedCount, cancellationToken).ConfigureAwait(false);

            insertedRows += targetChange.Item2.Count(a => ChangeSelectors.Instance.IsActivityChange(a));
        }

        // Returns the last batch number used and the number of activity changes saved in this
        // call.
        return Tuple.Create(affectedCount, insertedRows);
    }

    internal sealed partial class SourceGroupLookup
    {
        internal bool NoGroupNamed(string name)
        {
            // True when no group's key has this hash, including when there are no groups.
            return Groups.Values.All(a => Crypt.GetHashFromString(a.Key) != name);
        }

        internal SourceGroup FirstGroupNamed(string name)
        {
            // Throws when no group's key has this hash.
            return Groups.Values.First(a => Crypt.GetHashFromString(a.Key) == name);
        }
    }

    /// <summary>
    /// Lookup is never created here, so it must be assigned before LacksEntry is called.
    /// </summary>
    internal sealed class FolderChangeContext
    {
        public Dictionary<int, int> Lookup;

        internal bool LacksEntry(int id)
        {
            return !Lookup.ContainsKey(id);
        }
    }

    internal sealed class FolderIdFilter
    {
        public int[] FolderIds;

        public Func<SourceFolder, bool> Predicate;

        internal bool IsListed(SourceFolder folder)
        {
            // Linear scan of the array for the folder's id.
            return FolderIds.Contains(folder.FolderId);
        }
    }

    /// <summary>
    /// The Set methods use Dictionary.Add, so adding an id that is already present throws
    /// ArgumentException. The Lacks tests should be used first.
    /// </summary>
    internal sealed class MigrationContext
    {
        public Dictionary<int, int> GroupListIdMap;

        public Dictionary<int, SourceGroupList> GroupListMap;

        public Dictionary<int, int> GroupIdMap;

        public Dictionary<int, SourceGroup> GroupMap;

        public Dictionary<int, int> FolderIdMap;

        public Dictionary<int, SourceFolder> FolderMap;

        internal bool LacksGroupListId(int id)
        {
            // Each Lacks method returns true when the key is absent, so callers use it as a "not yet
            // mapped" test.
            return !GroupListIdMap.ContainsKey(id);
        }

        internal void SetGroupList(SourceGroupList groupList)
        {
            GroupListMap.Add(groupList.GroupListId, groupList);
        }

        internal bool LacksGroupList(int id)
        {
            return !GroupListMap.ContainsKey(id);
        }

        internal bool LacksGroupId(int id)
        {
            return !GroupIdMap.ContainsKey(id);
        }

        internal void SetGroup(SourceGroup group)
        {
            GroupMap.Add(group.GroupId, group);
        }

        internal bool LacksGroup(int id)
        {
            return !GroupMap.ContainsKey(id);
        }

        internal bool LacksFolderId(int id)
        {
            return !FolderIdMap.ContainsKey(id);
        }

        internal void SetFolder(SourceFolder folder)
        {
            FolderMap.Add(folder.FolderId, folder);
        }

        internal bool LacksFolder(int id)
        {
            return !FolderMap.ContainsKey(id);
        }
    }

    internal sealed class KeyValueFilter
    {
        public int Value;

        /// <summary>
        /// Compares only the pair's value and ignores its key.
        /// </summary>
        internal bool MatchesValue(KeyValuePair<int, int> pair)
        {
            return pair.Value == Value;
        }
    }
}
