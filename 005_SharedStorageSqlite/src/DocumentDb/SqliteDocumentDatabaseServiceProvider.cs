using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sqlite.Sequences;

namespace Shared.Storage.Sqlite.DocumentDb
{
	[DatabaseServiceProvider("SQLite", "Document")]
	public class SqliteDocumentDatabaseServiceProvider : IDatabaseServiceProvider
	{
		public void RegisterServices(ContainerBuilder builder)
		{
			builder.RegisterSqliteStorage();

			builder.RegisterSqliteDocumentDatabase(c => c.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo);

			builder.RegisterType<SqliteDocumentDatabaseConnectionInfoProvider>().SingleInstance();

			// Both the database and the caching factories build their own SqlDocumentDatabase
			// through CreateSqlDocumentDatabase, so each singleton gets a separate instance rather
			// than sharing one.
			builder.Register(c => new DocumentDatabase(c.Resolve<SqliteSqlDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo)).SingleInstance();

			// Registered as itself and as ICacheThingsAsync, so consumers that resolve all
			// ICacheThingsAsync services receive this factory and the one below.
			builder.Register(c => new DocumentDatabaseWithCachingFactory(CreateSqlDocumentDatabase(c), c.Resolve<SqliteSqlDatabaseProvider>(), c.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo))
				.AsSelf()
				.As<ICacheThingsAsync>()
				.SingleInstance();

			builder.Register(c => new SqlDocumentDatabaseWithCachingFactory(CreateSqlDocumentDatabase(c)))
				.AsSelf()
				.As<ICacheThingsAsync>()
				.SingleInstance();
		}

		/// <summary>
		/// Called once per registration that needs it; the result is not cached here.
		/// </summary>
		private SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
		{
			return new SqlDocumentDatabase(c.Resolve<SqliteDocumentDatabaseProvider>(), c.Resolve<SqliteSequence>());
		}
	}
}
