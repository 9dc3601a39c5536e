/*
 * Declares server user storage, where a query object selects users, saving returns a ServerUser
 * and users are deleted by numeric id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public interface IUserDatabase
    {
        Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);
        Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);
        Task DeleteAsync(int userId, CancellationToken cancellationToken);
    }
}
