/*
 * Registers the SQLite timeline services with Autofac. These are the SQLite storage, a document
 * database and a database updater, whose connection info is read from the singleton
 * SqliteTimelineDatabaseProvider, plus the timeline database and the timeline document database
 * built on them.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Sqlite.Timelines;
using Shared.Storage.Timelines;
using System;

namespace Shared.Storage.Sqlite
{
	[DatabaseServiceProvider("SQLite", "Timeline")]
	public class SqliteTimelineDatabaseServiceProvider : IDatabaseServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			builder.RegisterSqliteStorage();
			builder.RegisterSqliteDocumentDatabase(c => c.Resolve<SqliteTimelineDatabaseProvider>().ConnectionInfo);

			builder.RegisterType<SqliteTimelineDatabaseProvider>().AsSelf().As<ISqlTimelineDatabaseProvider>().SingleInstance();
			builder.RegisterType<ChangeLogCache>().SingleInstance();

			// The SqlTimelineDatabase singleton keeps its timelines in the shared timeline cache.
			builder.Register(c => new SqlTimelineDatabase(
				c.Resolve<Finkit.ManicTime.Shared.AppSettings.IGlobalAppSettingsSnapshot>(),
				c.Resolve<SqliteSqlDatabaseProvider>(),
				c.Resolve<ISqlTimelineDatabaseProvider>(),
				CreateSqlDocumentDatabase(c),
				c.Resolve<ChangeLogCache>(),
				c.Resolve<SqliteSequence>(),
				c.Resolve<TimestampedDocumentWithAgeCache<Timeline>>()))
				.As<ITimelineDatabase>().SingleInstance();

			// Uses the same connection info as the document database registration above.
			builder.Register(c => new TimelineDocumentDatabase(c.Resolve<SqliteSqlDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<SqliteTimelineDatabaseProvider>().ConnectionInfo))
				.SingleInstance();

			builder.RegisterDatabaseUpdater(c => c.Resolve<SqliteTimelineDatabaseProvider>().ConnectionInfo, "Timeline",
				new ISqlDatabaseVersionUpdater[] { new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), null, null, null) });
		}

		/// <summary>
		/// Each call builds a new SqlDocumentDatabase, so the timeline database and the timeline
		/// document database each get their own instance over the resolved
		/// SqliteDocumentDatabaseProvider and SqliteSequence.
		/// </summary>
		private static SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
		{
			return new SqlDocumentDatabase(c.Resolve<SqliteDocumentDatabaseProvider>(), c.Resolve<SqliteSequence>());
		}
	}
}
