/*
 * Declares two callbacks: one when an upgrade starts, one when initialization completes.
 */
namespace Shared.Storage.DatabaseInitialization
{
    public interface IDatabaseUpdateNotifier
    {
        void UpgradeStarted();

        void DatabaseInitializationCompleted();
    }
}
