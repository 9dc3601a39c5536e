/*
 * Shortcut queries over the user database that both start from AllNotMarkedAsDeleted, so users
 * marked as deleted never appear in either result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public static class IUserDatabaseExtensions
    {
        public static async Task<ServerUser[]> GetAllUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken)
        {
            return await userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The ids narrow the non-deleted query; params lets callers list them after the token.
        /// </summary>
        public static async Task<ServerUser[]> GetUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken, params int[] userIds)
        {
            return await userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userIds), cancellationToken).ConfigureAwait(false);
        }
    }
}
