/*
 * Autofac module that registers the storage layer's components: database access, change-log
 * indexes, timeline services and caches, users, teams, categories, timesheets, reports and
 * diagnostics. Most are single instances shared for the container's lifetime; the few registered
 * without SingleInstance get a fresh object on each resolve. Several types are exposed under more
 * than one service, and cache types are also collected under ICacheThings so they can be resolved
 * together as a set.
 */
using System;
using Autofac;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Locking;
using Shared.Storage.AppSettings;
using Shared.Storage.Diagnostics;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport.ActivityReader;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.Diagnostics;
using Shared.Storage.Reporting.ReportQueries.ActiveTime;
using Shared.Storage.Reporting.ReportQueries.FirstLastActiveTime;
using Shared.Storage.Reporting.ReportQueries.GroupReportByHours;
using Shared.Storage.Reporting.ReportQueries.GroupReportByTime;
using Shared.Storage.Reporting.ReportQueries.GroupTotal;
using Shared.Storage.Reporting.ReportQueries.LastActiveTime;
using Shared.Storage.Reporting.ReportQueries.RecentTags;
using Shared.Storage.Reporting.ReportQueries.Tags;
using Shared.Storage.Reporting.ReportQueries.TopGroups;
using Shared.Storage.Reporting.ReportQueries.TopGroupUsers;
using Shared.Storage.Reporting.ReportQueries.UntaggedTime;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Tagging;
using Shared.Storage.Categories;
using Shared.Storage.Categories.Caching;
using Shared.Storage.DocumentCaching;
using Shared.Storage.Locations;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Teams;
using Shared.Storage.Teams.Caching;
using Shared.Storage.Timesheets;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Timelines.Diagnostics.Caching;
using Shared.Storage.Timelines.Locking;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Users;
using Shared.Storage.Users.Caching;

namespace Shared.Storage
{
    public class StorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Single shared initializer; resolving it repeatedly returns the same object.
            builder.RegisterType<DatabaseInitializer>().SingleInstance();

            // Each of these four index types is exposed as name, reader and updater, so resolving
            // IEnumerable<IChangeLogIndexUpdater> or IEnumerable<IChangeLogIndexName> yields all
            // four. Without SingleInstance a new object is built per resolve, so the reader and
            // the updater obtained for one index are different instances, and the concrete type
            // cannot be resolved by itself since AsSelf is absent.
            builder.RegisterType<ChangeLogEntityChangeByEntityIdIndex>().As<IChangeLogIndexName>().As<IChangeLogEntityChangeByEntityIdIndexReader>().As<IChangeLogIndexUpdater>();
            builder.RegisterType<ChangeLogEntityChangeByEntityTypeAndIdIndex>().As<IChangeLogIndexName>().As<IChangeLogEntityChangeByEntityTypeAndIdIndexReader>().As<IChangeLogIndexUpdater>();
            builder.RegisterType<ChangeLogEntityKeyIndex>().As<IChangeLogIndexName>().As<IChangeLogEntityKeyIndexReader>().As<IChangeLogIndexUpdater>();
            builder.RegisterType<ChangeLogEntityReferenceCountIndex>().As<IChangeLogIndexName>().As<IChangeLogEntityReferenceCountIndexReader>().As<IChangeLogIndexUpdater>();
            builder.RegisterType<ChangeLogIndexUpdateScheduler>().SingleInstance();
            builder.RegisterType<ChangeLogIndexUpdater>().SingleInstance();


            builder.RegisterType<TimelineService>().As<ITimelineService>().SingleInstance();
            // Resolves the singleton registered on the line above and casts it to TimelineService
            // to register what ObserveTimelineSaves returns as its own singleton; if
            // ITimelineService were mapped to another type, this resolve would throw
            // InvalidCastException.
            builder.Register(c => ((TimelineService)c.Resolve<ITimelineService>()).ObserveTimelineSaves()).SingleInstance();
            builder.RegisterType<TimelineConstraintService>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<TimelineIndexService>().As<ITimelineIndexService>().SingleInstance();

            // Registered per dependency, so each consumer gets its own merge strategy object.
            builder.RegisterType<PrivateChangeWinsMergeStrategy>().As<IEntityValuesMergeStrategy>();

            builder.RegisterType<TimelineCache>().As<ITimelineCache>().SingleInstance();
            // Same pattern as the timeline-saves registration: it depends on ITimelineCache being
            // implemented by TimelineCache, and the Observe result is built once.
            builder.Register(c => ((TimelineCache)c.Resolve<ITimelineCache>()).Observe()).SingleInstance();

            builder.RegisterType<TimelineEnvironmentDatabase>().SingleInstance();
            builder.RegisterType<TimelineEnvironmentCache>().SingleInstance();

            builder.RegisterType<ReportUpdateController>().SingleInstance();
            builder.RegisterType<ReportGeneratorRegistry>().SingleInstance();
            builder.RegisterType<ReportGarbageCollector>().SingleInstance();
            builder.RegisterType<ReportService>().SingleInstance();
            builder.RegisterType<ReportCache>().SingleInstance();

            builder.RegisterType<ActiveTimeReports>().SingleInstance();
            builder.RegisterType<UntaggedTimeReports>().SingleInstance();
            builder.RegisterType<LastActiveTimeReport>().SingleInstance();
            builder.RegisterType<FirstLastActiveTimeReport>().SingleInstance();
            builder.RegisterType<CommonReportingQueries>().SingleInstance();
            // Types exposed only through their interfaces here cannot be resolved by their
            // concrete type.
            builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
            builder.RegisterType<UserSettingsDatabase>().As<IUserSettingsDatabase>().SingleInstance();
            builder.RegisterType<UserCache>().SingleInstance();
            builder.RegisterType<TeamDatabase>().SingleInstance();
            builder.RegisterType<DatabaseSettingsSource>().SingleInstance();
            builder.RegisterType<SettingsDatabase>().SingleInstance();
            builder.RegisterType<TeamCache>().SingleInstance();
            builder.RegisterType<TimesheetDatabase>().As<ITimesheetDatabase>().SingleInstance();
            builder.RegisterType<QuickBooksSettingsDatabase>().As<IQuickBooksSettingsDatabase>().SingleInstance();
            builder.RegisterType<CategoryDatabase>().As<ICategoryDatabase>().SingleInstance();
            builder.RegisterType<CategoryCache>().SingleInstance();
            builder.RegisterType<CategoryGroupCache>().SingleInstance();
            builder.RegisterType<TagReports>().SingleInstance();
            builder.RegisterType<RecentTagsReport>().SingleInstance();
            builder.RegisterType<TopGroupsReports>().SingleInstance();
            builder.RegisterType<TopGroupUsersReports>().SingleInstance();
            builder.RegisterType<GroupReportByHoursReports>().SingleInstance();
            builder.RegisterType<GroupReportByTimeReports>().SingleInstance();
            // AsSelf keeps the concrete type resolvable next to the ICacheThings mapping; with
            // SingleInstance both paths return the same object.
            builder.RegisterType<SqlActivityReportCache>().AsSelf().As<ICacheThings>().SingleInstance();
            builder.RegisterType<ReportingDiagnostics>().SingleInstance();
            builder.RegisterType<ReportingDiagnosticsCache>().SingleInstance();
            builder.RegisterType<ReportingDiagnosticsWatcher>().SingleInstance();
            // Written fully qualified because the class shares its name with the ActivityReader
            // namespace imported above.
            builder.RegisterType<Reporting.ActivityReport.ActivityReader.ActivityReader>().As<IActivityReader>().SingleInstance();
            builder.RegisterType<GroupTotalReports>().SingleInstance();
            // No SingleInstance, so every resolve creates a new TagService.
            builder.RegisterType<TagService>();
            builder.RegisterType<LocationService>().SingleInstance();

            // Each generic cache gets a key selector and a timestamp selector; the four closed
            // types are distinct services, all singletons and all also listed as ICacheThings.
            // Keys are the timeline key, the environment id, and the user id or report id
            // converted to string.
            builder.Register(c => new TimestampedDocumentWithAgeCache<Timelines.Timeline>(u => u.TimelineKey, t => t.Timestamp)).AsSelf().As<ICacheThings>().SingleInstance();
            builder.Register(c => new TimestampedDocumentWithAgeCache<TimelineEnvironment>(te => te.Environment.EnvironmentId, te => te.Timestamp)).AsSelf().As<ICacheThings>().SingleInstance();
            builder.Register(c => new TimestampedDocumentWithAgeCache<ServerUser>(u => u.UserId.ToString(), u => u.Timestamp)).AsSelf().As<ICacheThings>().SingleInstance();
            // Unlike the others, the timestamp comes from the nested Report object, not from
            // SqlReport itself.
            builder.Register(c => new TimestampedDocumentWithAgeCache<SqlReport>(r => r.ReportId.ToString(), r => r.Report.Timestamp)).AsSelf().As<ICacheThings>().SingleInstance();
            builder.RegisterType<DiagnosticsReportGenerator>().SingleInstance();

            builder.RegisterType<ProcessDatabaseLockProvider>().SingleInstance();
        }
    }
}
