/*
 * Declares creating a lock value string and checking that value's ownership and whether its owner
 * is alive.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseInitialization.Locking
{
    public interface IDatabaseLockProvider
    {
        bool IsLockOwnedByMe(string value);

        Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default);

        string CreateLock();
    }
}
