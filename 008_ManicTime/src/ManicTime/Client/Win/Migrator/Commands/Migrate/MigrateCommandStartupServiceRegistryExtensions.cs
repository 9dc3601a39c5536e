/*
 * Chains the migrate command's startup services onto a registry: migrate configuration, storage
 * configuration, database initialization, then migration.
 */
using Shared.Storage;
using Shared.Storage.DatabaseInitialization;
using Finkit.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public static class MigrateCommandStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddMigrateCommandStartupServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            // Each Add returns the registry, so the whole chain hands it back to the caller.
            return startupServiceRegistry.Add<MigrateConfigurationStartupService>()
                .Add<StorageConfigurationService>()
                .Add<DatabaseInitializationService>()
                .Add<MigrationStartupService>();
        }
    }
}
