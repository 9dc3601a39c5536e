using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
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
    public async Task<Tuple<ChangeLog, EntityKeyItem[]>> Work(Timeline mtTimeline, SourceTimeline mitTimeline,
        Dictionary<int, int> entityIdMap, IDatabaseTransaction targetTransaction, CancellationToken cancel, int filesCount, int totalFilesCount)
    {
        var context = new ChangeLogMigrationContext();
        context.CurrentTimeline = mtTimeline;
        context.Transaction = targetTransaction;
        context.Cancellation = cancel;
        context.Owner = this;

        using (Measure.Time("Migrate"))
        {
            Logger.Info("Migrate {0}", mtTimeline.Key.TimelineType.TypeName);

            // When there are no files, nothing is read or written and the caller gets null instead
            // of a tuple.
            if (filesCount == 0)
                return null;

            // The child reporter gets this timeline's share of 100 percent; for example, 5 of 20
            // files gives 25.
            context.ProgressCallback = progressReport.CreateChild(filesCount, 100.0 * filesCount / totalFilesCount);

            context.SqlLog = await coreTargetDb.GetChangeLogAsync(context.Transaction, context.CurrentTimeline.Id, context.Cancellation)
                .ConfigureAwait(false);
            context.ChangeCount = 0;
            context.ProcessedCount = 0;
            context.PendingChanges = new List<Change>();
            context.EntityKeys = new List<EntityKeyItem>();

            var parentIdMap = new Dictionary<int, int>();
            var linkIdMap = new Dictionary<int, int>();
            var entryIdMap = new Dictionary<int, int>();
            var entityNames = new Dictionary<int, string>();
            var entityKeyIds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var entityKeys = new Dictionary<string, int>();

            Action<Change> onChange = context.ApplyChange;

            var migratedEntities = MigrateChangeLogs(mitTimeline.DataDir, context.CurrentTimeline.Key,
                parentIdMap, linkIdMap, entityNames, entityKeyIds,
                context.Cancellation);

            var firstCl = migratedEntities.FirstOrDefault()?.ToRandomSequence();
            var lastCl = migratedEntities.LastOrDefault()?.ToRandomSequence();
            var mtLastChangeLogId = migratedEntities.Any() ? migratedEntities.Max(ChangeComparers.Instance.GetChangeOrderKey) : 0;

            migratedEntities.Each(onChange);

            var existingActivities = MigrateExistingActivities(mitTimeline.DataDir, mitTimeline.Id,
                parentIdMap,
                lastCl, mtLastChangeLogId,
                context.Cancellation);

            if (firstCl == null)
                firstCl = existingActivities.FirstOrDefault()?.ToRandomSequence();

            // Existing activities come after the changelog entries, so their last sequence wins,
            // but only when there are any.
            lastCl = existingActivities.LastOrDefault()?.ToRandomSequence() ?? lastCl;

            mtLastChangeLogId = existingActivities.Any() ? existingActivities.Max(ChangeComparers.Instance.GetChangeTimeKey) : mtLastChangeLogId;

            existingActivities.Each(onChange);

            Task saveTask = null;
            var readScope = Measure.Time("ReadActivities");
            try
            {
                foreach (var activities in sourceDatabaseReader.ReadActivities(mitTimeline.Id, context.Cancellation)
                    .Batch(ArrayAccessor.GetInt(17)))
                {
                    // The read timer covers only the wait for the next batch, so it stops as soon
                    // as a batch arrives and restarts after the save starts.
                    readScope.Dispose();
                    readScope = null;

                    using (Measure.Time("CreateEntityMigratedEvents"))
                    {
                        var migratedActivities = MigrateActivities(mitTimeline.DataDir, context.CurrentTimeline.Key, activities,
                            parentIdMap, linkIdMap, entryIdMap, entityNames, entityKeyIds, entityKeys, entityIdMap,
                            lastCl, mtLastChangeLogId,
                            context.Cancellation);

                        // The first sequence is taken from the earliest source that has one:
                        // changelog entries, then existing activities, then the first batch.
                        firstCl = firstCl ?? migratedActivities.First().GetRandomSequence();
                        lastCl = migratedActivities.Last().GetRandomSequence();
                        // Every batch replaces the last change id, so the value written to the
                        // changelog comes from the final batch.
                        mtLastChangeLogId = migratedActivities.Max(ChangeComparers.Instance.GetChangeRankKey);

                        migratedActivities.Each(onChange);
                    }

                    using (Measure.Time("ForceUpdateProgress"))
                    {
                        // Awaiting the previous save here keeps saves in order and stops two of
                        // them touching the context's pending changes at once.
                        if (saveTask != null)
                            await saveTask.ConfigureAwait(false);
                    }

                    // Each batch's save runs in the background while the next batch is read and
                    // converted; only one save is ever in flight, because the previous one is
                    // awaited first.
                    saveTask = Task.Run(() => context.ApplyChangeAsync(), context.Cancellation);
                    readScope = Measure.Time("ReadActivities");
                }
            }
            finally
            {
                // The timer is null only while a batch is being processed; if an exception ends
                // the loop while reading, it is still open and is disposed here.
                readScope?.Dispose();
            }

            // The last batch's save is still running after the loop and must finish before the
            // final save and the changelog update.
            using (Measure.Time("ForceUpdateProgress"))
            {
                if (saveTask != null)
                    await saveTask.ConfigureAwait(false);
            }

            using (Measure.Time("SaveChanges"))
            {
                // This final save writes whatever is still pending after the last batch, and its
                // count becomes the new sequence value.
                var saveResult = await SaveChangesAsync(context.Transaction, context.PendingChanges, context.ChangeCount,
                    context.SqlLog.Id, context.SqlLog.ChangeLog.Name, true, context.Cancellation).ConfigureAwait(false);
                context.ChangeCount = saveResult.Item1;
            }

            context.ProgressCallback.Report(filesCount);

            // The range is written only when at least one change was migrated; otherwise the
            // stored changelog is left as it was.
            if (firstCl != null)
            {
                var targetChangeLog = new SqlChangeLog(
                    context.SqlLog.ChangeLog.WithRange(firstCl, lastCl, null).WithLastChangeId(mtLastChangeLogId),
                    context.SqlLog.Id);

                context.SqlLog = await coreTargetDb.UpdateChangeLogAsync(context.Transaction, targetChangeLog, context.Cancellation)
                    .ConfigureAwait(false);
            }

            // The sequence is moved up only when something was saved, so a later change cannot
            // reuse a migrated id.
            if (context.ChangeCount > 0)
            {
                await coreTargetDb.UpdateSequenceAsync(context.Transaction,
                        "ChangeLog_" + context.SqlLog.ChangeLog.Name + "_Sequence",
                        context.ChangeCount, context.Cancellation)
                    .ConfigureAwait(false);
            }

            return Tuple.Create(context.SqlLog.ChangeLog, context.EntityKeys.ToArray());
        }
    }
}
