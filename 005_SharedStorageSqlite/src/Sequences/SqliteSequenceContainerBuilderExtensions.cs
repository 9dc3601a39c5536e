using System.Collections.Generic;
using Autofac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.Sqlite.Sequences
{
    /// <summary>
    /// Registers the SQLite sequence store and the updater for its schema.
    /// </summary>
    public static class SqliteSequenceContainerBuilderExtensions
    {
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSqliteSequence(this ContainerBuilder builder,
            System.Func<IComponentContext, SqlConnectionInfo> getConnectionInfo)
        {
            // Add returns false for a builder seen before, so the shared storage and
            // SqliteSequence are registered only once per builder.
            if (_registeredBuilders.Add(builder))
            {
                builder.RegisterSqliteStorage();
                builder.RegisterType<SqliteSequence>().SingleInstance();
            }

            // This runs on every call, so each call adds its own updater, tagged "Sequence", for
            // the given connection.
            builder.RegisterDatabaseUpdater(
                getConnectionInfo: getConnectionInfo,
                databaseName: "Sequence",
                updaters: new ISqlDatabaseVersionUpdater[]
                {
                    new SqlScriptDatabaseVersionUpdater(
                        new System.Version(1, 0, 0, 0), SequenceScripts.V1_0_0_0, null, null),
                });
        }
    }
}
