/*
 * Three outcomes of a database version check: no upgrade, upgrade, or incompatible.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
    public enum DatabaseVersionCheckResult
    {
        UpgradeNotNeeded,
        UpgradeNeeded,
        IncompatibleVersion,
    }
}
