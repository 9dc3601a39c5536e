using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Extensions;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Migrations;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Core.Extensions;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Extensions;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal partial class MigrationStartupService : IStartupService
{
    internal sealed partial class ChangeComparers
    {
        /// <summary>
        /// Keeps the count and the original changes beside their serialized bytes, so later steps
        /// can use either without deserializing. The changes are turned into DTOs in their original
        /// order.
        /// </summary>
        internal Triple<int, Change[], byte[]> SerializeChanges(Pair<int, Change[]> change)
        {
            return new Triple<int, Change[], byte[]>(change.First, change.Second, ChangesSerializer.Serialize(change.Second.Select(ChangeDto.CreateFrom).ToArray()));
        }

        internal int ReadChangeCount(Triple<int, Change[], byte[]> x)
        {
            return x.First;
        }

        /// <summary>
        /// Only changes of this entity type get entity-key index entries during migration.
        /// </summary>
        internal bool IsActivityChange(Change x)
        {
            return ChangeExtensions.GetEntityType(x) == EntityTypes.Activity;
        }

        /// <summary>
        /// The getter below reads Value directly and throws when ActivityGroupId is null, so it
        /// should only be called on activities that pass this check.
        /// </summary>
        internal bool IsActivityIdValid(SourceActivity x)
        {
            int? num = x.ActivityGroupId;
            return num.HasValue;
        }

        internal int GetActivityId(SourceActivity x)
        {
            int? num = x.ActivityGroupId;
            return num.Value;
        }

        /// <summary>
        /// This check guards GetActivityTagId in the same way: that getter throws when
        /// ApplicationId is null.
        /// </summary>
        internal bool IsActivityTagValid(SourceActivity x)
        {
            int? num = x.ApplicationId;
            return num.HasValue;
        }

        internal int GetActivityTagId(SourceActivity x)
        {
            int? num = x.ApplicationId;
            return num.Value;
        }

        /// <summary>
        /// The selection is lazy, so the group list is read each time the result is enumerated.
        /// </summary>
        internal IEnumerable<int> GetGroupIds(SourceGroupList x)
        {
            return x.Items.Select((SourceGroup c) => c.Id);
        }

        /// <summary>
        /// GetGroupId reads ParentId.Value, so groups without a parent must be filtered out with
        /// this check first. The id it returns is the parent's id, not the group's own.
        /// </summary>
        internal bool IsGroupIdValid(SourceGroup x)
        {
            int? num = x.ParentId;
            return num.HasValue;
        }

        internal int GetGroupId(SourceGroup x)
        {
            int? num = x.ParentId;
            return num.Value;
        }

        /// <summary>
        /// Returns 4 for any source whose path does not end in ".dbx" and 0 otherwise. The suffix
        /// check is ordinal and case-sensitive, so ".DBX" also yields 4.
        /// </summary>
        internal int GetTimelineStatus(SourceTimeline x)
        {
            if (!x.Path.EndsWith(".dbx"))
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
            if (!x.SchemaName.EndsWith(ChangeLogSchemas.Application.Name.ToString()))
            {
                return 4;
            }
            return 0;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct LoadTimelinesStateMachine : IAsyncStateMachine
    {
        public int State;

        public AsyncTaskMethodBuilder<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> Builder;

        public MigrationStartupService Owner;

        public CancellationToken CancellationToken;

        private TimelineSortContext migrationState;

        private TimelineSchemaFilter targetState;

        public MigrationInfo MigrationInfo;

        private IDisposable disposableScope;

        private SystemEnvironment systemEnvironment;

        private List<Tuple<SourceTimeline, Timeline, ViewTimeline>> results;

        private SourceTimeline[] sourceTimelines;

        private Dictionary<SourceTimeline, int> timelineIndexes;

        private int timelineIndex;

        private int timelineCount;

        private Dictionary<int, int> idMap;

        private ConfiguredTaskAwaitable<DeviceInfo>.ConfiguredTaskAwaiter deviceInfoAwaiter;

        private IEnumerator<SourceTimeline> timelineEnumerator;

        private Timeline currentTimeline;

        private Tuple<ChangeLog, EntityKeyItem[]> changeLogResult;

        private ViewTimeline viewTimeline;

        private ConfiguredTaskAwaitable<Timeline>.ConfiguredTaskAwaiter timelineAwaiter;

        private IDatabaseTransaction transaction;

        private ConfiguredTaskAwaitable<IDatabaseTransaction>.ConfiguredTaskAwaiter transactionAwaiter;

        private ConfiguredTaskAwaitable<ViewTimeline>.ConfiguredTaskAwaiter viewTimelineAwaiter;

        private TaskAwaiter<Tuple<ChangeLog, EntityKeyItem[]>> changeLogAwaiter;

        private IDisposable changeLogScope;

        private ConfiguredTaskAwaitable<ChangeLogIndex>.ConfiguredTaskAwaiter indexAwaiter;

        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter box;

        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            this.Builder.SetStateMachine(stateMachine);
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
        /// Every change is queued for the next flush, but only activity changes add an entity key.
        /// The key carries the current timeline's id, so CurrentTimeline must be set before the
        /// first change arrives.
        /// </summary>
        internal void ApplyChange(Change x)
        {
            this.PendingChanges.Enqueue(x);
            if (x.GetEntityType() == EntityTypes.Activity)
            {
                this.EntityKeys.Add(x.ToEntityKeyItem(this.CurrentTimeline.Id));
            }
        }

        /// <summary>
        /// Sends every queued change to the target change log in one call and folds the result back
        /// in. Item1 replaces the running change count and Item2 is added to the processed total,
        /// which is then reported through the progress callback.
        /// </summary>
        internal async Task ApplyChangeAsync()
        {
            using (MonitorExtensions.StartTimer(MigrationMonitorKeys.LoadSourceTotalTime, null))
            {
                // The returned change count is passed in again on the next flush, so flushes for
                // one change log must run one after another, never side by side.
                Tuple<int, int> tuple = await this.Owner.SaveChangesAsync(this.Transaction, this.PendingChanges, this.ChangeCount, this.SqlLog.Type, this.SqlLog.TimelineFilter.ToArray(), false, this.Cancellation).ConfigureAwait(continueOnCapturedContext: false);
                this.ChangeCount = tuple.Item1;
                this.ProcessedCount += tuple.Item2;
                // The callback gets the running total processed so far, not the number handled by
                // this flush.
                this.ProgressCallback(this.ProcessedCount);
            }
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private partial struct ChangeLogIndexStateMachine : IAsyncStateMachine
    {
        public int State;

        public AsyncTaskMethodBuilder<Tuple<ChangeLog, EntityKeyItem[]>> Builder;

        public Timeline TargetTimeline;

        public MigrationStartupService Owner;

        public IDatabaseTransaction Transaction;

        public CancellationToken Cancel;

        public int ActivityCount;

        public int BatchSize;

        private ChangeLogMigrationContext Hoisted;

        public SourceTimeline Source;

        public Dictionary<int, int> IdMap;

        private IDisposable OuterScope;

        private Dictionary<int, int> ParentIdMap;

        private Dictionary<int, int> LinkIdMap;

        private Dictionary<int, int> EntryIdMap;

        private Dictionary<int, string> NameMap;

        private Dictionary<string, int> KeyIdMap;

        private Dictionary<string, int> KeyMap;

        private Action<Change> ChangeHandler;

        private RandomSequence FirstRange;

        private RandomSequence LastRange;

        private int MaxSequence;

        private IDisposable ReadScope;

        private ConfiguredTaskAwaitable<SqlChangeLog>.ConfiguredTaskAwaiter ChangeLogAwaiter;

        private IEnumerator<SourceActivity[]> ActivityEnumerator;

        private IDisposable WriteScope;

        private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter ConfigAwaiter;

        private ConfiguredTaskAwaitable<Tuple<int, int>>.ConfiguredTaskAwaiter TupleAwaiter;
    }
}
