/*
 * Supplies the current process name as a string for database locking.
 */
namespace Shared.Storage.DatabaseInitialization.Locking
{
    public interface IDatabaseLockCurrentProcessNameProvider
    {
        string GetCurrentProcessName();
    }
}
