/*
 * Registers SQLite storage services in an Autofac builder. Platform-specific implementations are
 * found by scanning loaded assemblies for concrete classes of each interface. The database
 * provider and connection string factory are required. Backup and encryption services are
 * registered only when a class is found. Every registration here is a singleton, and a static set
 * of builders ensures that repeated calls on one builder register everything only once.
 * RegisterDatabaseUpdater ties version updaters to the SQLite update provider factory and the
 * registry table provider registered here.
 */
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Database;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sqlite.DatabaseBackup;
using Shared.Storage.Sqlite.DatabaseEncryption;
using Shared.Storage.Sqlite.DatabaseInitialization;
using Shared.Storage.Sqlite.DatabaseRegistry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Sqlite
{
    public static class SqliteContainerBuilderExtensions
    {
        /// <summary>
        /// Static for the process, holding every builder already configured by
        /// RegisterSqliteStorage.
        /// </summary>
        static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSqliteStorage(this ContainerBuilder builder)
        {
            // Add returns false for a builder already in the set, so a second call on the same
            // builder skips the whole block.
            if (_registeredBuilders.Add(builder))
            {
                // Required: a null result throws here, and more than one match has already thrown
                // inside FindPlatformProviderType.
                var databaseProviderType = FindPlatformProviderType<ISqliteDatabaseProvider>();
                if (databaseProviderType == null)
                    throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(ISqliteDatabaseProvider)}' not found");

                builder.RegisterType(databaseProviderType)
                       .As<ISqliteDatabaseProvider>()
                       .SingleInstance();

                var connectionStringFactoryType = FindPlatformProviderType<ISqliteConnectionStringFactory>();
                if (connectionStringFactoryType == null)
                    throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(ISqliteConnectionStringFactory)}' not found");

                builder.RegisterType(connectionStringFactoryType)
                       .As<ISqliteConnectionStringFactory>()
                       .SingleInstance();

                // Optional: the class is found through ISqliteDatabaseBackupService but exposed to
                // the container only as IDatabaseBackupService; with no match, nothing is
                // registered.
                var databaseBackupServiceType = FindPlatformProviderType<ISqliteDatabaseBackupService>();
                if (databaseBackupServiceType != null)
                {
                    builder.RegisterType(databaseBackupServiceType)
                           .As<IDatabaseBackupService>()
                           .SingleInstance();
                }

                var databaseEncryptionServiceType = FindPlatformProviderType<ISqliteDatabaseEncryptionService>();
                if (databaseEncryptionServiceType != null)
                {
                    builder.RegisterType(databaseEncryptionServiceType)
                           .As<IDatabaseEncryptionService>()
                           .SingleInstance();
                }

                // A single shared instance serves both as itself and as
                // IDbConnectionPoolController, so both resolutions see the same state.
                builder.RegisterType<SqliteSqlDatabaseProvider>()
                       .AsSelf()
                       .As<IDbConnectionPoolController>()
                       .SingleInstance();

                builder.RegisterType<SqliteDatabaseUpdateProviderFactory>()
                       .SingleInstance();

                builder.RegisterType<SqliteDatabaseRegistryTableProvider>()
                       .SingleInstance();
            }
        }

        /// <summary>
        /// Fixes the generic SQL updater registration to the two SQLite types registered as
        /// singletons above; the connection info is produced from the container by
        /// getConnectionInfo when resolved.
        /// </summary>
        public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, SqlConnectionInfo> getConnectionInfo, string databaseName,
                                                   params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<SqliteDatabaseUpdateProviderFactory, SqliteDatabaseRegistryTableProvider>(getConnectionInfo, databaseName, updaters);
        }

        /// <summary>
        /// Only assemblies already loaded into the AppDomain are scanned, so a platform assembly
        /// that has not been loaded yet is not found; dynamic assemblies are excluded.
        /// </summary>
        static Type FindPlatformProviderType<T>()
        {
            var types = AppDomain.CurrentDomain
                                 .GetAssemblies()
                                 .Where(a => !a.IsDynamic)
                                 .SelectMany(a => a.GetTypesOrEmpty())
                                 .Where(t => t.IsClass
                                          && !t.IsAbstract
                                          && t.ImplementsInterface<T>())
                                 .ToArray();

            if (types.Length == 0)
                return null;

            // For example, two concrete classes implementing T throw with both full names listed,
            // while zero returns null so the caller decides whether that is fatal.
            if (types.Length > 1)
                throw new InvalidOperationException($"Multiple platform specific SQLite providers '{typeof(T)}' found: {string.Join(", ", types.Select(t => t.FullName))}");

            return types.Single();
        }
    }
}
