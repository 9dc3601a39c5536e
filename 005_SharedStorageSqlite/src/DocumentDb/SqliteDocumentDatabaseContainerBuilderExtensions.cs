/*
 * Registers the SQLite document database in an Autofac builder: shared SQLite storage and sequence
 * services, the SQL-generating provider, and an ordered chain of version updaters for the
 * "Document" schema that run against the connection the caller's delegate returns.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;
using Shared.Storage.Sqlite.Sequences;

namespace Shared.Storage.Sqlite.DocumentDb
{
    public static class SqliteDocumentDatabaseContainerBuilderExtensions
    {
        /// <summary>
        /// Remembers each builder that already has the provider registration, so repeated calls on
        /// one builder register SqliteDocumentDatabaseProvider only once; the storage, sequence and
        /// updater registrations in the same method are not guarded by it.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSqliteDocumentDatabase(this ContainerBuilder builder,
            Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
        {
            builder.RegisterSqliteStorage();
            builder.RegisterSqliteSequence(getConnectionInfo);

            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterType<SqliteDocumentDatabaseProvider>().SingleInstance();
            }

            builder.RegisterDatabaseUpdater(
                getConnectionInfo,
                "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), DocumentDbScripts.V1_0_0_0, null, null),
                new SqlDocumentDbVersionUpdater_1_0_1_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 2, 0), null, DocumentDbScripts.V1_0_2_0, null),
                new SqlDocumentDbVersionUpdater_1_0_3_0("Key"),
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 4, 0), null, DocumentDbScripts.V1_0_4_0, null),
                new SqlDocumentDbVersionUpdater_1_0_5_0("Key"),
                new SqlDocumentDbVersionUpdater_1_0_6_0("Key"),
                new SqlDocumentDbVersionUpdater_1_0_7_0("Key"),
                new SqlDocumentDbVersionUpdater_1_0_8_0("Key"));
        }
    }
}
