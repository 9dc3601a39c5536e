/*
 * Declares async calls to re-encrypt the core and/or reports databases from an old password to a
 * new one, and to check a password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseEncryption
{
    public interface IDatabaseEncryptionService
    {
        Task EncryptAsync(string newPassword, string oldPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken);

        Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken);
    }
}
