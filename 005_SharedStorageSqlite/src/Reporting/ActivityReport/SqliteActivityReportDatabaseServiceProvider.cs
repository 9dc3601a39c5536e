/*
 * Wires the SQLite ActivityReport database into Autofac. It registers shared SQLite storage, a
 * document database whose connection comes from the activity report provider, the activity report
 * database assembled from table-prefixed SQL providers, and the ordered schema updaters for
 * "ActivityReport". Upgrade scripts have "{tablePrefix}" replaced with Ar_, or Gr_ for the old
 * group report drops, before they are handed to the updaters.
 */
using System;
using System.Threading;
using Autofac;
using Finkit.ManicTime.Shared.Helpers;
using Microsoft.Extensions.Logging;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DocumentDb;
using Shared.Storage.Multitenancy;
using Shared.Storage.Reporting;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.CommonQueries;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.Sql;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Reporting.UserReporting.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Reporting.ActivityReport.Updaters;
using Shared.Storage.Sqlite.Reporting.CategoryReporting;
using Shared.Storage.Sqlite.Reporting.EnvironmentReporting;
using Shared.Storage.Sqlite.Reporting.TeamReporting;
using Shared.Storage.Sqlite.Reporting.UserReporting;
using Shared.Storage.Sqlite.Sequences;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport
{
    [DatabaseServiceProvider("SQLite", "ActivityReport")]
    public class SqliteActivityReportDatabaseServiceProvider : IDatabaseServiceProvider
    {
        /// <summary>
        /// One cache per provider instance, created on first use; every container built through
        /// this instance's RegisterServices shares it, and the single-instance registration below
        /// reads it once per container.
        /// </summary>
        private readonly Lazy<SqlEntityReportCache> _entityReportCache =
            new Lazy<SqlEntityReportCache>(() => new SqlEntityReportCache());

        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSqliteStorage();
            // The document tables use the activity report database's connection, so both updater
            // chains, "Document" and "ActivityReport", are registered against the same database.
            builder.RegisterSqliteDocumentDatabase(c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo);
            builder.RegisterType<SqlReportingDatabase>().SingleInstance();
            // Each reporting sub-provider is created here with
            // SqliteActivityReportDatabaseProvider.TablePrefix, and the document database is
            // composed from the SQLite document provider and sequence; the remaining dependencies
            // come from the container.
            builder.Register(
                c => new SqlActivityReportDatabase(
                    c.Resolve<SqliteSqlDatabaseProvider>(),
                    c.Resolve<ISqlActivityReportDatabaseProvider>(),
                    new SqliteEntityReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix),
                    new SqlEnvironmentReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix),
                    new SqlUserReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix),
                    new SqlTeamReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix),
                    new SqlCategoryReportDatabaseProvider(SqliteActivityReportDatabaseProvider.TablePrefix),
                    c.Resolve<SqliteSequence>(),
                    c.Resolve<SqlReportingDatabase>(),
                    new SqlDocumentDatabase(c.Resolve<SqliteDocumentDatabaseProvider>(), c.Resolve<SqliteSequence>()),
                    _entityReportCache.Value,
                    c.Resolve<SqlActivityReportCache>(),
                    c.Resolve<CommonReportingQueries>(),
                    c.Resolve<TenantAccessor>(),
                    c.Resolve<IObserver<ReportDeleted>>(),
                    c.Resolve<ILogger<SqlActivityReportDatabase>>(),
                    c.Resolve<ILogger<SqlEntityReportDatabase>>())).As<IActivityReportDatabase>().SingleInstance();

            // Registered as itself and as ISqlActivityReportDatabaseProvider, so the document
            // connection delegate and the updater delegate resolve this same single instance.
            builder.RegisterType<SqliteActivityReportDatabaseProvider>().AsSelf()
                .As<ISqlActivityReportDatabaseProvider>().SingleInstance();

            builder.RegisterDatabaseUpdater(
                c => c.Resolve<ISqlActivityReportDatabaseProvider>().ConnectionInfo,
                "ActivityReport",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0),
                    string.Concat(EntityReportDbScripts.V1_0_0_0, ActivityReportDbScripts.V1_0_0_0).Replace("{tablePrefix}", "Ar_"),
                    null, null),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 1, 0), null,
                    ActivityReportDbScripts.V1_0_1_0.Replace("{tablePrefix}", "Ar_"), null),
                new SqlScriptDatabaseVersionUpdater(new Version(2, 0, 0, 0),
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Gr_") +
                    ActivityReportDbScripts.V1_0_0_0_GroupReportDrop.Replace("{tablePrefix}", "Gr_") +
                    EntityReportDbScripts.V1_0_0_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V1_0_1_0_Drop.Replace("{tablePrefix}", "Ar_") +
                    EntityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    ActivityReportDbScripts.V2_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    EnvironmentReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    UserReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    TeamReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_") +
                    CategoryReportingScripts.V1_0_0_0.Replace("{tablePrefix}", "Ar_"),
                    null,
                    (queryable, registryTable) =>
                        registryTable.GetByKeyStart(queryable, "Database/GroupReport").Each(e =>
                            registryTable.DeleteAsync(queryable, e.Key, e.Timestamp, CancellationToken.None).Wait())),
                new SqliteActivityReportDbVersionUpdater_2_1_0_0(ActivityReportDbScripts.V2_1_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqliteActivityReportDbVersionUpdater_2_2_0_0(ActivityReportDbScripts.V2_2_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqliteActivityReportDbVersionUpdater_2_3_0_0(ActivityReportDbScripts.V2_3_0_0.Replace("{tablePrefix}", "Ar_")),
                new SqlActivityReportDbVersionUpdater_2_3_1_0("Key"),
                new SqliteActivityReportDbVersionUpdater_2_4_0_0(
                    ActivityReportDbScripts.V2_4_0_0.Replace("{tablePrefix}", "Ar_")));
        }
    }
}
