/*
 * Declares one method that returns the current process name as a string; each implementation
 * decides how it is obtained.
 */
namespace Shared.Storage.DatabaseInitialization
{
  public interface IDatabaseLockCurrentProcessNameProvider
  {
    string GetCurrentProcessName();
  }
}
