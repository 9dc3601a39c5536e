/*
 * Declares user settings storage keyed by an int owner id, where saving returns UserSettings and
 * deleting returns an int.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public interface IUserSettingsDatabase
    {
        Task<UserSettings> GetAsync(int ownerId, CancellationToken cancellationToken);
        Task<UserSettings> SaveAsync(UserSettings userSettings, CancellationToken cancellationToken);
        Task<int> DeleteAsync(int ownerId, CancellationToken cancellationToken);
    }
}
