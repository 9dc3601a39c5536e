/*
 * Registers the storage layer's startup services on a startup registry through chained Add calls,
 * each returning the registry so the chain can continue.
 */
using Finkit.ManicTime.Shared.StartupServices;
using Shared.Storage.AppSettings;
using Shared.Storage.Categories.Caching;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.Diagnostics;
using Shared.Storage.Teams.Caching;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Timelines.Diagnostics.Caching;
using Shared.Storage.Users.Caching;

namespace Shared.Storage
{
    public static class SharedStorageStartupServiceRegistryExtensions
    {
        /// <summary>
        /// Adds StorageConfigurationService, which loads database provider registrations into the
        /// container, ahead of the remaining services.
        /// </summary>
        public static IStartupServiceRegistry AddStorageServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            return startupServiceRegistry.Add<StorageConfigurationService>().AddStorageServicesWithoutConfiguration();
        }

        /// <summary>
        /// Same set of services without StorageConfigurationService, so provider registrations are
        /// left to the caller.
        /// </summary>
        public static IStartupServiceRegistry AddStorageServicesWithoutConfiguration(this IStartupServiceRegistry startupServiceRegistry)
        {
            // Covers database initialization, the settings source, cache refreshes for categories,
            // teams, timelines, environments and users, garbage collection of change-log caches,
            // indexes and timelines, and report updating, caching and diagnostics watching.
            return startupServiceRegistry
                .Add<DatabaseInitializationService>()
                .Add<DatabaseSettingsSourceStartupService>()
                .Add<CategoryCacheRefreshService>()
                .Add<TeamCacheRefreshService>()
                .Add<TimelineCacheRefreshService>()
                .Add<TimelineEnvironmentCacheRefreshService>()
                .Add<UserCacheService>()
                .Add<TimelineEnvironmentUpdaterService>()
                .Add<ChangeLogCacheGarbageCollectorService>()
                .Add<ChangeLogIndexGarbageCollectorService>()
                .Add<SqlChangeLogIndexGarbageCollectorService>()
                .Add<SqlTimelineGarbageCollectorService>()
                .Add<TimelineGarbageCollectorService>()
                .Add<ReportUpdateService>()
                .Add<ReportCacheStartupService>()
                .Add<ReportingDiagnosticsWatcherService>()
                ;
        }
    }
}
