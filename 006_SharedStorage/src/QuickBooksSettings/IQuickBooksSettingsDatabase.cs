/*
 * Declares async reading of the single stored settings object and saving one, with the save
 * returning a settings object as its result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.QuickBooksSettings {
    public interface IQuickBooksSettingsDatabase {
        Task<QuickBooksSettings> GetSingleAsync(CancellationToken cancellationToken);
        Task<QuickBooksSettings> SaveAsync(QuickBooksSettings quickBooksSettings, CancellationToken cancellationToken);
    }
}
