using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.AppSettings;
using Shared.Storage.Sqlite;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.Databases.Sql;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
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

    /// <summary>
    /// The constructor only stores the target stores and opens handles. Both the target database
    /// and the source reader are created here, so a wrong path or password fails at construction,
    /// before StartAsync runs.
    /// </summary>
    public MigrationStartupService(
        MigrateConfiguration parameters,
        SqliteSqlDatabaseProvider sqlDatabaseProvider,
        TargetCoreDatabase targetTimelineSplitIndexes,
        IDeviceInfoReader deviceInfoReader,
        ITimelineService targetTimelineService,
        IChangeLogEntityKeyIndexDatabase intervalIndexDatabase,
        GlobalAppSettings targetGlobalAppSettings,
        ProgressReport progressReport,
        StatisticsDatabase gridColumnLayout,
        TimesheetDatabase layouts,
        LastActiveTagDatabase lastActiveTagDatabase,
        RecentSearchesDatabase recentSearchesDatabase,
        QuickBooksSettingsDatabase quickBooksSettings,
        SettingsDatabase settingsDatabase,
        TagSourceInstanceDatabase tagSourceInstanceDatabase,
        TagCombinationListDatabase tagCombinationListDatabase,
        IStringConverter pinnedTagDatabaseAccessor)
    {
        coreTargetDb = targetTimelineSplitIndexes;
        deviceInfo = deviceInfoReader;
        timelines = targetTimelineService;
        changeLogIndex = intervalIndexDatabase;
        appSettings = targetGlobalAppSettings;
        this.progressReport = progressReport;
        statisticsDb = gridColumnLayout;
        timesheetDb = layouts;
        lastActiveTagDb = lastActiveTagDatabase;
        recentSearchesDb = recentSearchesDatabase;
        quickBooksDb = quickBooksSettings;
        settingsDb = settingsDatabase;
        tagInstanceDb = tagSourceInstanceDatabase;
        tagCombinationDb = tagCombinationListDatabase;
        pinnedTagSupport = pinnedTagDatabaseAccessor;

        // The target connection string comes from the "DatabaseConnectionString" key in the global
        // settings snapshot, and it is paired with the same password that opens the source
        // database. Whoever sets up the new database must reuse the old password, or this
        // connection will not open.
        sqlDb = sqlDatabaseProvider.GetDatabase(
            new ConnectionString(targetGlobalAppSettings.Snapshot.Get<string>("DatabaseConnectionString"), parameters.DatabasePassword, null));

        // The source reader reads the old database from SourceDatabasePath, using the same
        // password as the target connection.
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
    private readonly IStringConverter pinnedTagSupport;
    private readonly SourceDatabaseReader sourceDatabaseReader;

    private const double percentThreshold = 95d;

    #endregion

    #region Public methods

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // This is a hand-built async method. Every field must be set before Start, because Start
        // runs MoveNext on this thread up to the first await. State -1 marks the machine as not
        // yet started.
        var stateMachine = default(MigrationRunStateMachine);
        stateMachine.Owner = this;
        stateMachine.CancelToken = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder<StartupServiceStartResult>.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        // The Task is taken from the builder stored inside the state machine, which is the one
        // that completes it. The local copy above is used only to call Start.
        return stateMachine.Builder.Task;
    }

    #endregion

    #region Migrate

    private Task InitializeAsync(CancellationToken cancellationToken)
    {
        var stateMachine = default(InitializeStateMachine);
        stateMachine.Owner = this;
        stateMachine.CancelToken = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// Each tuple pairs a source timeline with its target Timeline and ViewTimeline. The three
    /// items stay together so later steps can copy data across without looking them up again.
    /// </summary>
    private Task<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> LoadTimelinesAsync(
        MigrationInfo migrationInfo,
        CancellationToken cancellationToken)
    {
        var stateMachine = default(LoadTimelinesStateMachine);
        stateMachine.Owner = this;
        stateMachine.MigrationInfo = migrationInfo;
        stateMachine.CancellationToken = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder<Tuple<SourceTimeline, Timeline, ViewTimeline>[]>.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// The change log of one timeline is read inside the caller's transaction. The categoriesCache
    /// dictionary is passed by reference, so id mappings added during one call are seen by later
    /// calls that receive the same dictionary.
    /// </summary>
    private Task<Tuple<ChangeLog, EntityKeyItem[]>> LoadChangeLogAsync(
        IDatabaseTransaction databaseTransaction,
        SourceTimeline sourceTimeline,
        Timeline timeline,
        int complete,
        int count,
        Dictionary<int, int> categoriesCache,
        CancellationToken cancellationToken)
    {
        var stateMachine = default(ChangeLogIndexStateMachine);
        stateMachine.Owner = this;
        stateMachine.Transaction = databaseTransaction;
        stateMachine.Source = sourceTimeline;
        stateMachine.TargetTimeline = timeline;
        stateMachine.ActivityCount = complete;
        stateMachine.BatchSize = count;
        stateMachine.IdMap = categoriesCache;
        stateMachine.Cancel = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder<Tuple<ChangeLog, EntityKeyItem[]>>.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    /// <summary>
    /// This completes the migration described by migrationInfo. Like the other wrappers here, it
    /// starts a state machine and returns its Task.
    /// </summary>
    private Task CompleteMigrationAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
    {
        var stateMachine = default(CompleteMigrationStateMachine);
        stateMachine.Owner = this;
        stateMachine.Info = migrationInfo;
        stateMachine.Cancel = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    private Task CheckPinnedTagsAsync(CancellationToken cancellationToken)
    {
        var stateMachine = default(CheckPinnedTagsStateMachine);
        stateMachine.owner = this;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;

        var builder = stateMachine.builder;
        builder.Start(ref stateMachine);

        return stateMachine.builder.Task;
    }

    private Task ApplyPinnedTagsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
    {
        var stateMachine = default(ApplyPinnedTagsStateMachine);
        stateMachine.owner = this;
        stateMachine.migrationInfo = migrationInfo;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;

        var builder = stateMachine.builder;
        builder.Start(ref stateMachine);

        return stateMachine.builder.Task;
    }

    private Task PrepareAsync(CancellationToken cancellationToken)
    {
        var stateMachine = default(LastActiveTagStateMachine);
        stateMachine.owner = this;
        stateMachine.cancellationToken = cancellationToken;
        stateMachine.builder = AsyncTaskMethodBuilder.Create();
        stateMachine.state = -1;

        var builder = stateMachine.builder;
        builder.Start(ref stateMachine);

        return stateMachine.builder.Task;
    }

    private Task MigrateAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
    {
        var stateMachine = default(MigrateStateMachine);
        stateMachine.Owner = this;
        stateMachine.Migration = migrationInfo;
        stateMachine.Cancellation = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    private Task ReadTagShortcutsAsync(CancellationToken cancellationToken)
    {
        var stateMachine = default(QuickBooksSettingsStateMachine);
        stateMachine.Owner = this;
        stateMachine.Cancellation = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    private Task SaveSettingsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
    {
        var stateMachine = default(DynamicSettingsStateMachine);
        stateMachine.Owner = this;
        stateMachine.Migration = migrationInfo;
        stateMachine.Cancellation = cancellationToken;
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.State = -1;

        var builder = stateMachine.Builder;
        builder.Start(ref stateMachine);

        return stateMachine.Builder.Task;
    }

    #endregion

    #region Dynamic settings

    /// <summary>
    /// The settings are passed by ref because Set returns a new DynamicSettings rather than
    /// changing the one it is given. Without the reassignment the pinned tags would be lost.
    /// </summary>
    private void ApplyPinnedTags(ref DynamicSettings settings, CancellationToken cancellationToken)
    {
        // The log scope wraps the whole step and closes when the block ends, even if reading the
        // source throws.
        using (Log(@"Migrating pinned tags"))
        {
            var pinnedTags = sourceDatabaseReader.GetPinnedTags(cancellationToken);

            // A null from the reader means there is nothing to migrate, and the existing value
            // stays as it is. An empty collection is not null, so it is still written and replaces
            // any earlier "PinnedTags" value.
            if (pinnedTags != null)
            {
                settings = settings.Set("PinnedTags", pinnedTags);
            }
        }
    }

    /// <summary>
    /// This takes settings by ref for the same reason as ApplyPinnedTags, since Set returns a new
    /// instance.
    /// </summary>
    private void ApplyTagShortcuts(ref DynamicSettings settings, CancellationToken cancellationToken)
    {        
        using (Log(@"Migrating tag shortcuts"))
        {
            var shortcuts = sourceDatabaseReader.GetTagShortcuts(cancellationToken);

            // Shortcuts are written only when at least one exists, so an empty result never
            // overwrites "TagShortcuts". Unlike the pinned tags there is no null check here, so
            // the reader must return an empty sequence and not null.
            if (shortcuts.Any())
            {
                settings = settings.Set("TagShortcuts", shortcuts);
            }
        }
    }

    #endregion
}
