/*
 * Copies a source database into a new target store and registers the result as a startup service.
 * The constructor opens the target SQL database from the connection string in the global app
 * settings, and builds a reader over the source path, using the migration password for both.
 * LoadTimelinesAsync creates each target timeline, then writes its view timeline and rebuilt
 * change log in one transaction per timeline. It records each source-to-target mapping in the
 * MigrationInfo that MigrateAsync's steps receive. The pinned-tag and tag-shortcut helpers update
 * a DynamicSettings value through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.AppSettings;
using Shared.Storage.Sqlite;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Profiling;
using Finkit.ManicTime.Shared.SystemInformation;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Databases.Sql;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Timesheets;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using Shared.Storage.Databases;

internal partial class MigrationStartupService : IStartupService
{
    #region Constructor

    public MigrationStartupService(
        MigrateConfiguration parameters,
        SqliteSqlDatabaseProvider sqlDatabaseProvider,
        TargetCoreDatabase targetCoreDatabase,
        IDeviceInfoReader deviceInfoReader,
        ITimelineService targetTimelineService,
        IChangeLogEntityKeyIndexDatabase entityKeyIndexDatabase,
        GlobalAppSettings targetGlobalAppSettings,
        ProgressReport progressReport,
        StatisticsDatabase statisticsDatabase,
        TimesheetDatabase timesheetDatabase,
        LastActiveTagDatabase lastActiveTagDatabase,
        RecentSearchesDatabase recentSearchesDatabase,
        QuickBooksSettingsDatabase quickBooksSettingsDatabase,
        SettingsDatabase settingsDatabase,
        TagSourceInstanceDatabase tagSourceInstanceDatabase,
        TagCombinationListDatabase tagCombinationListDatabase,
        IStringConverter stringConverter)
    {
        coreTargetDb = targetCoreDatabase;
        deviceInfo = deviceInfoReader;
        timelines = targetTimelineService;
        changeLogIndex = entityKeyIndexDatabase;
        appSettings = targetGlobalAppSettings;
        this.progressReport = progressReport;
        statisticsDb = statisticsDatabase;
        timesheetDb = timesheetDatabase;
        lastActiveTagDb = lastActiveTagDatabase;
        recentSearchesDb = recentSearchesDatabase;
        quickBooksDb = quickBooksSettingsDatabase;
        settingsDb = settingsDatabase;
        tagInstanceDb = tagSourceInstanceDatabase;
        tagCombinationDb = tagCombinationListDatabase;
        serverPasswordConverter = stringConverter;

        // The target database comes from the "DatabaseConnectionString" value in the current
        // settings snapshot, with the migration password. The same password is given to the source
        // reader below, so both stores must share it.
        sqlDb = ((ISqlDatabaseProvider)sqlDatabaseProvider).GetDatabase(
            new SqlConnectionInfo(targetGlobalAppSettings.Snapshot.Get<string>("DatabaseConnectionString"), parameters.DatabasePassword, null));

        sourceDatabaseReader = new SourceDatabaseReader(
            parameters.SourceDatabasePath,
            parameters.DatabasePassword);
    }

    #endregion

    #region Fields

    private readonly TargetCoreDatabase coreTargetDb;
    private readonly IDeviceInfoReader deviceInfo;
    private readonly ISqlDatabase sqlDb;
    private readonly ITimelineService timelines;
    private readonly IChangeLogEntityKeyIndexDatabase changeLogIndex;
    private readonly GlobalAppSettings appSettings;
    private readonly ProgressReport progressReport;
    private readonly StatisticsDatabase statisticsDb;
    private readonly TimesheetDatabase timesheetDb;
    private readonly LastActiveTagDatabase lastActiveTagDb;
    private readonly RecentSearchesDatabase recentSearchesDb;
    private readonly QuickBooksSettingsDatabase quickBooksDb;
    private readonly SettingsDatabase settingsDb;
    private readonly TagSourceInstanceDatabase tagInstanceDb;
    private readonly TagCombinationListDatabase tagCombinationDb;
    private readonly IStringConverter serverPasswordConverter;
    private readonly SourceDatabaseReader sourceDatabaseReader;

    private const double percentThreshold = 95d;

    #endregion

    #region Migrate

    /// <summary>
    /// Each tuple pairs a source timeline with its target Timeline and ViewTimeline. The three
    /// items stay together so later steps can copy data across without looking them up again.
    /// Every timeline is created in the new store with its view, and its change log is rebuilt
    /// in one transaction; then the entity-key index entries of its keyed entities are written.
    /// </summary>
    private async Task<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> LoadTimelinesAsync(
        MigrationInfo migrationInfo,
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("Migrating timelines"))
        {
            // Device and system information are read once and reused for every timeline created
            // below, so all migrated timelines carry the same environment.
            var systemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, await deviceInfo.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
            var results = new List<Tuple<SourceTimeline, Timeline, ViewTimeline>>();
            // Timelines are handled in the order OrderTimelines returns. Because idMap fills up as
            // each timeline is migrated, this order decides which old ids already have new ids
            // when a later timeline is processed.
            var sourceTimelines = OrderTimelines(sourceDatabaseReader.GetTimelines(cancellationToken)).ToArray();
            // Activity counts are gathered before any writing, so each timeline's share of the
            // whole is known up front and can be passed to the change-log step with the total.
            var activityCounts = sourceTimelines.ToDictionary(t => t, t => sourceDatabaseReader.CountActivities(t.TimelineId, cancellationToken));
            // Keeps the total at least 1. For example, two empty timelines give counts 0 and 0 and
            // a total of 1, so a share computed as count divided by total stays defined.
            var totalActivityCount = Math.Max(1, activityCounts.Values.Sum());
            // Maps old activity ids to new entity ids across timelines, for activities that refer
            // to others.
            var idMap = new Dictionary<int, int>();

            foreach (var sourceTimeline in sourceTimelines)
            {
                var schema = GetTimelineSchema(sourceTimeline);
                // Each target timeline gets a fresh key: a new GUID in "N" format, which is 32 hex
                // digits with no hyphens. Running the migration twice therefore creates separate
                // timelines, not updated ones. The timeline is created outside the transaction
                // below.
                var timeline = await timelines.CreateTimelineAsync(
                    CreateTimeline.ClientMaster(Guid.NewGuid().ToString("N"), 0, sourceTimeline.DisplayName, schema, null, systemEnvironment),
                    cancellationToken).ConfigureAwait(false);

                ViewTimeline viewTimeline;
                Tuple<ChangeLog, EntityKeyItem[]> changeLogResult;
                // The view timeline and the change log are written in one transaction. Commit is
                // reached only if both steps complete, so neither is saved without the other.
                using (var transaction = await sqlDb.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    viewTimeline = await coreTargetDb.CreateViewTimelineAsync(transaction, sourceTimeline, timeline.TimelineKey, migrationInfo, cancellationToken).ConfigureAwait(false);
                    changeLogResult = await LoadChangeLogAsync(transaction, sourceTimeline, timeline, activityCounts[sourceTimeline], totalActivityCount, idMap, cancellationToken).ConfigureAwait(false);
                    transaction.Commit();
                }

                // The entity-key index is written only when a change log came back with at least
                // one keyed entity. A null result, or one with no keys, skips the index entirely.
                if (changeLogResult != null && changeLogResult.Item2.Any())
                {
                    var changeLog = changeLogResult.Item1;
                    // The index covers exactly the committed range of the new change log. Its
                    // old-items argument is empty because a freshly created index has nothing to
                    // replace.
                    await changeLogIndex.UpdateAsync(
                        ChangeLogIndex.CreateNew(changeLog.ChangeLogKey, ChangeLogEntityKeyIndex.Name, changeLog.CommitedRange.From, changeLog.CommitedRange.To),
                        new EntityKeyItem[0], changeLogResult.Item2, cancellationToken).ConfigureAwait(false);
                }

                // A timeline without a view timeline gets no entry in the map, but it is still
                // added to the results, with null as its third item.
                if (viewTimeline != null)
                    migrationInfo.SourceTimelineIdToTargetTimelineMap[sourceTimeline.TimelineId] = viewTimeline;
                results.Add(Tuple.Create(sourceTimeline, timeline, viewTimeline));
            }

            return results.ToArray();
        }
    }

    /// <summary>
    /// Moves everything besides the timelines, one step after another: the data steps, then the
    /// recent searches, QuickBooks settings, dynamic settings and tag sources.
    /// </summary>
    private async Task MigrateAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
    {
        // The steps run strictly one after another, in this order. Each awaits the previous one,
        // and an exception in any step stops the ones after it.
        await MigrateDataAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateRecentSearchesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateQuickBooksSettingsAsync(cancellationToken).ConfigureAwait(false);
        await MigrateDynamicSettingsAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
        await MigrateTagSourcesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The change log of one timeline is read inside the caller's transaction. The activityChangeIds
    /// dictionary is passed by reference, so id mappings added during one call are seen by later
    /// calls that receive the same dictionary.
    /// </summary>
    private Task<Tuple<ChangeLog, EntityKeyItem[]>> LoadChangeLogAsync(
        IDatabaseTransaction databaseTransaction,
        SourceTimeline sourceTimeline,
        Timeline timeline,
        int activityCount,
        int totalActivityCount,
        Dictionary<int, int> activityChangeIds,
        CancellationToken cancellationToken)
    {
        // This is a thin wrapper that only changes the argument order. The shared dictionary and
        // the counts pass straight through to the change-log migration.
        return MigrateTimelineChangeLogAsync(timeline, sourceTimeline, activityChangeIds, databaseTransaction, cancellationToken, activityCount, totalActivityCount);
    }

    /// <summary>
    /// The four tracked kinds have their own schema; any other timeline, a plug-in one, gets a
    /// schema of its own type name on the generic group or group-list layout it names.
    /// </summary>
    private static ChangeLogSchema GetTimelineSchema(SourceTimeline sourceTimeline)
    {
        // For example, a TypeName equal to a known schema's type name returns that schema
        // unchanged. Otherwise a GenericTypeName equal to GroupList's type name selects GroupList,
        // and anything else falls back to Group. The chosen base is then inherited under TypeName
        // at version 1.0.0.0. The ?? applies to the whole CreateInherited call, so matched schemas
        // are never re-inherited.
        return ChangeLogSchemas.All.FirstOrDefault(s => s.Type.Name == sourceTimeline.TypeName)
               ?? (sourceTimeline.GenericTypeName == ChangeLogSchemas.GroupList.Type.Name ? ChangeLogSchemas.GroupList : ChangeLogSchemas.Group)
                   .CreateInherited(sourceTimeline.TypeName, new Version(1, 0, 0, 0));
    }

    #endregion

    #region Dynamic settings

    /// <summary>
    /// settings is passed by ref because Set returns a new DynamicSettings that must replace the
    /// caller's value. When the mapper returns null, the caller's settings stay exactly as they
    /// were.
    /// </summary>
    private void ApplyPinnedTags(ref DynamicSettings settings, CancellationToken cancellationToken)
    {
        using (Profiler.Task(@"Migrating pinned tags"))
        {
            var pinnedTags = PinnedTagMapper.MapPinnedTags(sourceDatabaseReader, cancellationToken);

            if (pinnedTags != null)
            {
                settings = settings.Set("PinnedTags", pinnedTags);
            }
        }
    }

    /// <summary>
    /// An empty shortcut collection leaves settings untouched, so "TagShortcuts" keeps whatever
    /// value it already had. It is not overwritten with an empty list.
    /// </summary>
    private void ApplyTagShortcuts(ref DynamicSettings settings, CancellationToken cancellationToken)
    {        
        using (Profiler.Task(@"Migrating tag shortcuts"))
        {
            var shortcuts = TagShortcutMapper.MapTagShortcuts(sourceDatabaseReader, cancellationToken);

            if (shortcuts.Any())
            {
                settings = settings.Set("TagShortcuts", shortcuts);
            }
        }
    }

    #endregion
}
