/*
 * Registers the SQLite change-log index services with Autofac. The central
 * SqlChangeLogIndexDatabase gets its own SqlDocumentDatabase and the singleton
 * SqliteChangeLogIndexDatabaseProvider, whose ConnectionInfo also feeds the document database
 * registration. Each of the four index kinds pairs a generic SQL index database with a SQLite
 * provider that supplies its SQL.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Sqlite.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Sqlite.Timelines.ChangeLogs
{
	[DatabaseServiceProvider("SQLite", "ChangeLogIndex")]
	public class SqliteChangeLogIndexDatabaseServiceProvider : IDatabaseServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			builder.RegisterSqliteStorage();
			builder.RegisterSqliteDocumentDatabase(c => c.Resolve<SqliteChangeLogIndexDatabaseProvider>().ConnectionInfo);

			// Registered both as itself and as IChangeLogIndexDatabase, so both resolve to the
			// same single instance.
			builder.Register(c => new SqlChangeLogIndexDatabase(new SqlDocumentDatabase(c.Resolve<SqliteDocumentDatabaseProvider>(), c.Resolve<SqliteSequence>()), c.Resolve<SqliteSqlDatabaseProvider>(), c.Resolve<ISqlChangeLogIndexDatabaseProvider>()))
				.AsSelf().As<IChangeLogIndexDatabase>().SingleInstance();

			// The concrete type and the interface both map to one shared instance, which the
			// lambdas above resolve by either name.
			builder.RegisterType<SqliteChangeLogIndexDatabaseProvider>().AsSelf().As<ISqlChangeLogIndexDatabaseProvider>().SingleInstance();

			builder.RegisterType<SqlChangeLogEntityReferenceCountIndexDatabase>().As<IChangeLogEntityReferenceCountIndexDatabase>().SingleInstance();
			builder.RegisterType<SqliteChangeLogEntityReferenceCountIndexDatabaseProvider>().As<ISqlChangeLogEntityReferenceCountIndexDatabaseProvider>().SingleInstance();

			builder.RegisterType<SqlChangeLogEntityKeyIndexDatabase>().As<IChangeLogEntityKeyIndexDatabase>().SingleInstance();
			builder.RegisterType<SqliteChangeLogEntityKeyIndexDatabaseProvider>().As<ISqlChangeLogEntityKeyIndexDatabaseProvider>().SingleInstance();

			builder.RegisterType<SqlChangeLogEntityChangeByEntityIdIndexDatabase>().As<IChangeLogEntityChangeByEntityIdIndexDatabase>().SingleInstance();
			// This provider has no SingleInstance, so the default Autofac lifetime applies and
			// each resolution creates a new provider.
			builder.RegisterType<SqliteChangeLogEntityChangeByEntityIdIndexDatabaseProvider>().As<ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider>();

			builder.RegisterType<SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>().As<IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase>().SingleInstance();
			builder.RegisterType<SqliteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>().As<ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider>().SingleInstance();
		}
	}
}
