using Autofac;
using Shared.Storage.DatabaseInitialization.Locking;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
  /// <summary>
  /// Extension methods for ContainerBuilder.
  /// </summary>
  public static class SqlContainerBuilderExtensions
  {
    /// <summary>
    /// Registers SqlDatabaseUpdater component and an IDatabaseUpdater component configured for this database.
    /// </summary>
    /// <typeparam name="TUpdateProviderFactory">Database updater provider factory type.</typeparam>
    /// <typeparam name="TRegistryTableProvider">Database registry table provider type.</typeparam>
    /// <param name="builder"></param>
    /// <param name="getConnectionInfo"></param>
    /// <param name="databaseName">Database (schema) name to create.</param>
    /// <param name="updaters">Version upgraders.</param>
    public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(
      this ContainerBuilder builder, System.Func<IComponentContext, SqlConnectionInfo> getConnectionInfo, string databaseName,
      params ISqlDatabaseVersionUpdater[] updaters)
      where TUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory 
      where TRegistryTableProvider : Shared.Storage.DatabaseRegistry.IDatabaseRegistryTableProvider

    {
      // Registered as a single instance so the locked state held by the updater persists between
      // lock, upgrade and unlock calls.
      builder
        .Register(c => new SqlDatabaseUpdater(c.Resolve<TUpdateProviderFactory>(),
          new Shared.Storage.DatabaseVersioning.DatabaseVersionTable(),
          new Shared.Storage.DatabaseRegistry.DatabaseRegistryTable(c.Resolve<TRegistryTableProvider>()),
          getConnectionInfo(c),
          c.ResolveOptional<IDatabaseLockProvider>() ?? c.Resolve<ProcessDatabaseLockProvider>(),
          databaseName, updaters))
        .As<IDatabaseUpdater>()
        .SingleInstance();
    }
  }
}
