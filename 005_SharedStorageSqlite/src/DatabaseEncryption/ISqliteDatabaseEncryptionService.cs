using Shared.Storage.DatabaseEncryption;

namespace Shared.Storage.Sqlite.DatabaseEncryption
{
	/// <summary>
	/// The encryption service of a SQLite platform; the storage registers the one a platform assembly holds.
	/// </summary>
	public interface ISqliteDatabaseEncryptionService : IDatabaseEncryptionService
	{
	}
}
