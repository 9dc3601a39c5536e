/*
 * Registers the migrate command's startup services with the given registry; that is the only
 * registration made.
 */
using Finkit.ManicTime.Shared.StartupServices;
using ManicTime.Client.Win.Migrator.Commands.Migrate;

namespace ManicTime.Client.Win.Migrator
{
    /// <summary>
    /// The startup services this program installs.
    /// </summary>
    public static class InstalledStartupServices
    {
        public static void RegisterStartupServices(IStartupServiceRegistry startupServiceRegistry)
        {
            startupServiceRegistry.AddMigrateCommandStartupServices();
        }
    }
}
