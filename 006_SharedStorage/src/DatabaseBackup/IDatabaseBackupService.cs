/*
 * Declares one async backup call with separate core and report target paths, a temp directory, an
 * overwrite flag and a password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseBackup
{
    public interface IDatabaseBackupService
    {
        Task BackupAsync(string coreDatabaseBackupPath, string reportDatabaseBackupPath, string tempDir, bool overwriteOld, string password, CancellationToken cancellationToken);
    }
}
