/*
 * Migrates one timeline's change log from the source database into the target transaction. A
 * ChangeLogMigrationContext carries the timeline, transaction, cancellation token, progress
 * reporter, pending-change queue and collected entity keys. The schema's built-in entities are
 * applied to it first, then activities read in batches, each converted to changes and passed to
 * ApplyChange. While one batch is read and converted, the previous batch is flushed on a
 * background task, and only one flush runs at a time. Remaining changes are then saved, the change
 * log's committed range and last entity id are recorded, and the content id sequence is advanced.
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
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;

partial class MigrationStartupService : IStartupService
{
    /// <summary>
    /// Returns the updated change log with the entity keys gathered by the context, or null when
    /// activityCount is zero.
    /// </summary>
    public async Task<Tuple<ChangeLog, EntityKeyItem[]>> MigrateTimelineChangeLogAsync(Timeline timeline, SourceTimeline sourceTimeline,
        Dictionary<int, int> activityChangeIds, IDatabaseTransaction targetTransaction, CancellationToken cancellationToken, int activityCount, int totalActivityCount)
    {
        var context = new ChangeLogMigrationContext();
        context.CurrentTimeline = timeline;
        context.Transaction = targetTransaction;
        context.Cancellation = cancellationToken;
        context.Owner = this;

        using (Profiler.Task("Migrate"))
        {
            ApplicationLog.WriteInfo("Migrate {0}", timeline.Schema.Type.Name);

            // When there are no activities, nothing is read or written and the caller gets null instead
            // of a tuple.
            if (activityCount == 0)
                return null;

            // The child reporter gets this timeline's share of the 99 percent left after copying the
            // old database; for example, 5 of 20 activities gives 24.75.
            context.ProgressCallback = progressReport.GetReporter(activityCount, 99.0 * activityCount / totalActivityCount);

            // The change log loaded here supplies the ChangeLogKey and ContentSize used by the
            // final save, the range update and the sequence name.
            context.SqlLog = await coreTargetDb.GetChangeLogAsync(context.Transaction, context.CurrentTimeline.PublicChangeLogKey, context.Cancellation)
                .ConfigureAwait(false);
            context.ChangeCount = 0;
            context.ProcessedCount = 0;
            context.PendingChanges = new ConcurrentQueue<Change>();
            context.EntityKeys = new List<EntityKeyItem>();

            // The same dictionary instances go to ReadChangeLogsBySchema and to every BuildChanges
            // call, so ids one call records are visible to the calls after it.
            var folderIdMap = new Dictionary<int, int>();
            var groupIdMap = new Dictionary<int, int>();
            var groupListIdMap = new Dictionary<int, int>();
            var groupKeyHashes = new Dictionary<int, string>();
            var groupKeyIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var groupListKeyIds = new Dictionary<string, int>();

            Action<Change> onChange = context.ApplyChange;

            var timelineType = context.CurrentTimeline.Schema.Type.Name;

            // The entities a schema always has (the document folders, the computer usage groups)
            // come first.
            var migratedEntities = ReadChangeLogsBySchema(timelineType, context.CurrentTimeline.Schema,
                folderIdMap, groupIdMap, groupKeyHashes, groupKeyIds,
                context.Cancellation);

            // Both are null when the schema yields no entities, and lastEntityId is then 0;
            // lastChangeId and lastEntityId are handed to each BuildChanges call as the starting
            // point.
            var firstChangeId = migratedEntities.FirstOrDefault()?.ChangeId;
            var lastChangeId = migratedEntities.LastOrDefault()?.ChangeId;
            var lastEntityId = migratedEntities.Any() ? migratedEntities.Max(ChangeSelectors.Instance.GetEntityId) : 0;

            migratedEntities.Each(onChange);

            Task saveTask = null;
            var readScope = Profiler.Task("ReadActivities");
            try
            {
                foreach (var activities in sourceDatabaseReader.GetActivities(sourceTimeline.TimelineId, context.Cancellation)
                    .Batch(ArrayAccessor.GetInt(17)))
                {
                    // Ends the read scope once a batch has been produced, so ReadActivities times
                    // only the reading; clearing it keeps the finally block from disposing it a
                    // second time.
                    readScope.Dispose();
                    readScope = null;

                    using (Profiler.Task("CreateEntityMigratedEvents"))
                    {
                        var migratedActivities = BuildChanges(timelineType, context.CurrentTimeline.Schema, activities,
                            folderIdMap, groupIdMap, groupListIdMap, groupKeyHashes, groupKeyIds, groupListKeyIds, activityChangeIds,
                            lastChangeId, lastEntityId,
                            context.Cancellation);

                        // The first sequence is taken from the earliest source that has one:
                        // the schema's own entities, then the first batch.
                        firstChangeId = firstChangeId ?? migratedActivities.First().ChangeId;
                        // Each batch must yield at least one change, since First and Last throw on
                        // an empty sequence.
                        lastChangeId = migratedActivities.Last().ChangeId;
                        lastEntityId = migratedActivities.Max(ChangeSelectors.Instance.GetEntityId);

                        migratedActivities.Each(onChange);
                    }

                    using (Profiler.Task("ForceUpdateProgress"))
                    {
                        // Waiting for the previous flush before starting a new one keeps
                        // FlushChangesAsync from running twice at once on the shared context.
                        if (saveTask != null)
                            await saveTask.ConfigureAwait(false);
                    }

                    // The token only stops the flush from starting if cancellation was already
                    // requested; a flush that is running is not interrupted by Task.Run.
                    saveTask = Task.Run(() => context.FlushChangesAsync(), context.Cancellation);
                    readScope = Profiler.Task("ReadActivities");
                }
            }
            finally
            {
                readScope?.Dispose();
            }

            using (Profiler.Task("ForceUpdateProgress"))
            {
                // The last batch's flush must finish before the final save reads PendingChanges
                // and ChangeCount.
                if (saveTask != null)
                    await saveTask.ConfigureAwait(false);
            }

            using (Profiler.Task("SaveChanges"))
            {
                // The running ChangeCount is passed in, and Item1 of the result becomes the new
                // total that the sequence update below uses.
                var saveResult = await SaveTimelineItemChangesAsync(context.Transaction, context.SqlLog.ChangeLog.ChangeLogKey,
                    context.PendingChanges, context.SqlLog.ContentSize, true, context.ChangeCount, context.Cancellation).ConfigureAwait(false);
                context.ChangeCount = saveResult.Item1;
            }

            // Reporting the full activityCount completes this timeline's share of the progress.
            context.ProgressCallback(activityCount);

            // firstChangeId stays null only when neither the schema entities nor any batch
            // produced a change; the stored change log is then left as loaded.
            if (firstChangeId != null)
            {
                var targetChangeLog = new SqlChangeLog(
                    context.SqlLog.ChangeLog.SetCommitedRange(firstChangeId, lastChangeId, null).SetEntityId(lastEntityId),
                    context.SqlLog.ContentSize);

                context.SqlLog = await coreTargetDb.UpdateChangeLogAsync(context.Transaction, targetChangeLog, context.Cancellation)
                    .ConfigureAwait(false);
            }

            // The content id sequence the timeline store uses is moved up only when something was
            // saved, so a later change cannot reuse a migrated content id.
            if (context.ChangeCount > 0)
            {
                // The sequence name is built from the change log key and set to the saved change
                // count, for example 1200 after 1200 saved changes.
                await coreTargetDb.UpdateSequenceAsync(context.Transaction,
                        "Timeline/Content/" + context.SqlLog.ChangeLog.ChangeLogKey + "/Id",
                        context.ChangeCount, context.Cancellation)
                    .ConfigureAwait(false);
            }

            return Tuple.Create(context.SqlLog.ChangeLog, context.EntityKeys.ToArray());
        }
    }
}
