using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

internal partial class MigrationStartupService : IStartupService
{
    internal sealed partial class ChangeSelectors
    {
        internal static readonly ChangeSelectors Instance = new ChangeSelectors();

        internal Pair<int, Change[]> IndexBatch(Change[] changes, int index)
        {
            return new Pair<int, Change[]>(index, changes);
        }

        /// <summary>
        /// The highest entity id among changes; the next entity gets the one after it.
        /// </summary>
        internal int GetEntityId(Change x)
        {
            return x.EntityId;
        }
        /// <summary>
        /// Keeps the count and the original changes beside their serialized bytes, so later steps
        /// can use either without deserializing. The changes are turned into DTOs in their original
        /// order.
        /// </summary>
        internal Triple<int, Change[], byte[]> SerializeChanges(Pair<int, Change[]> change)
        {
            return new Triple<int, Change[], byte[]>(change.First, change.Second, change.Second.Select(ChangeDto.CreateFrom).ToArray().SerializeChanges());
        }

        internal int GetBatchIndex(Triple<int, Change[], byte[]> x)
        {
            return x.First;
        }

        /// <summary>
        /// Only changes of this entity type get entity-key index entries during migration.
        /// </summary>
        internal bool IsActivityChange(Change x)
        {
            return x.EntityType == EntityTypes.Activity;
        }

        /// <summary>
        /// The getter below reads Value directly and throws when GroupId is null, so it
        /// should only be called on activities that pass this check.
        /// </summary>
        internal bool HasActivityGroupId(SourceActivity x)
        {
            return x.GroupId.HasValue;
        }

        internal int GetActivityGroupId(SourceActivity x)
        {
            return x.GroupId.Value;
        }

        /// <summary>
        /// This check guards GetActivityGroupListId in the same way: that getter throws when
        /// GroupListId is null.
        /// </summary>
        internal bool HasActivityGroupListId(SourceActivity x)
        {
            return x.GroupListId.HasValue;
        }

        internal int GetActivityGroupListId(SourceActivity x)
        {
            return x.GroupListId.Value;
        }

        /// <summary>
        /// The selection is lazy, so the group list is read each time the result is enumerated.
        /// </summary>
        internal IEnumerable<int> GetGroupIds(SourceGroupList x)
        {
            return x.GroupIds.Select(c => c);
        }

        /// <summary>
        /// GetGroupFolderId reads FolderId.Value, so groups without a folder must be filtered out with
        /// this check first. The id it returns is the folder's id, not the group's own.
        /// </summary>
        internal bool HasGroupFolderId(SourceGroup x)
        {
            return x.FolderId.HasValue;
        }

        internal int GetGroupFolderId(SourceGroup x)
        {
            return x.FolderId.Value;
        }

        /// <summary>
        /// Returns 4 for any source whose path does not end in ".dbx" and 0 otherwise. The suffix
        /// check is ordinal and case-sensitive, so ".DBX" also yields 4.
        /// </summary>
        internal int GetTimelineStatus(SourceTimeline x)
        {
            if (!x.SourceAddress.EndsWith(".dbx"))
            {
                return 4;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 only when the schema name ends with the application schema's name, and 4 for
        /// every other schema.
        /// </summary>
        internal int GetApplicationTimelineStatus(SourceTimeline x)
        {
            if (!x.TypeName.EndsWith(ChangeLogSchemas.Application.Type.Name))
            {
                return 4;
            }
            return 0;
        }
    }

    /// <summary>
    /// Holds the per-timeline state shared between queuing changes and flushing them.
    /// PendingChanges and EntityKeys are not created here, so the owner must assign them before
    /// ApplyChange runs.
    /// </summary>
    internal sealed class ChangeLogMigrationContext
    {
        public Timeline CurrentTimeline;

        public MigrationStartupService Owner;

        public IDatabaseTransaction Transaction;

        public CancellationToken Cancellation;

        public ConcurrentQueue<Change> PendingChanges;

        public List<EntityKeyItem> EntityKeys;

        public int ChangeCount;

        public SqlChangeLog SqlLog;

        public int ProcessedCount;

        /// <summary>
        /// Receives the cumulative processed count after every flush.
        /// </summary>
        public Action<long> ProgressCallback;

        public Func<Task> FlushTask;

        public ChangeLogMigrationContext()
        {
        }

        /// <summary>
        /// Every change is queued for the next flush, but only changes of entities with a key
        /// field add an entity key. The key field comes from the current timeline's schema, so
        /// CurrentTimeline must be set before the first change arrives.
        /// </summary>
        internal void ApplyChange(Change x)
        {
            this.PendingChanges.Enqueue(x);
            var entityKey = CreateEntityKey(x, this.CurrentTimeline.Schema);
            if (entityKey != null)
            {
                this.EntityKeys.Add(entityKey);
            }
        }

        /// <summary>
        /// Sends every queued change to the target change log in one call and folds the result back
        /// in. Item1 replaces the running change count and Item2 is added to the processed total,
        /// which is then reported through the progress callback.
        /// </summary>
        internal async Task FlushChangesAsync()
        {
            using (Profiler.Task("LoadSourceTotalTime", null))
            {
                // The returned change count is passed in again on the next flush, so flushes for
                // one change log must run one after another, never side by side.
                Tuple<int, int> tuple = await this.Owner.SaveTimelineItemChangesAsync(this.Transaction, this.SqlLog.ChangeLog.ChangeLogKey, this.PendingChanges, this.SqlLog.ContentSize, false, this.ChangeCount, this.Cancellation).ConfigureAwait(continueOnCapturedContext: false);
                this.ChangeCount = tuple.Item1;
                this.ProcessedCount += tuple.Item2;
                // The callback gets the running total processed so far, not the number handled by
                // this flush.
                this.ProgressCallback(this.ProcessedCount);
            }
        }
    }
}
