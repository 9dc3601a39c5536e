using Shared.Storage.DatabaseBackup;

namespace Shared.Storage.Sqlite.DatabaseBackup
{
	/// <summary>
	/// The backup service of a SQLite platform; the storage registers the one a platform assembly holds.
	/// </summary>
	public interface ISqliteDatabaseBackupService : IDatabaseBackupService
	{
	}
}
