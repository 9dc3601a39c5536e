/*
 * Registers the services for the SQLite document database with Autofac: the shared SQLite storage
 * services, the document database bound to the connection info from one shared connection info
 * provider, and one DocumentDatabase instance.
 */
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

			// A single provider instance is shared, so every resolution sees the same connection
			// info.
			builder.RegisterType<SqliteDocumentDatabaseConnectionInfoProvider>().SingleInstance();

			// The database builds its own SqlDocumentDatabase through CreateSqlDocumentDatabase.
			builder.Register(c => new DocumentDatabase(c.Resolve<SqliteSqlDatabaseProvider>(), CreateSqlDocumentDatabase(c), c.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo)).SingleInstance();
		}

		private SqlDocumentDatabase CreateSqlDocumentDatabase(IComponentContext c)
		{
			return new SqlDocumentDatabase(c.Resolve<SqliteDocumentDatabaseProvider>(), c.Resolve<SqliteSequence>());
		}
	}
}
