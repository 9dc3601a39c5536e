/*
 * Carries a process id and a process name as settable properties, and can be created with no
 * arguments.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
  internal class DatabaseLockDto
  {
    public DatabaseLockDto()
    {
    }

    public int ProcessId
    {
      get; set;
    }

    public string ProcessName
    {
      get; set;
    }
  }
}
