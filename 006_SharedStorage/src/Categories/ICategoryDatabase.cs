/*
 * Declares async operations over categories and category groups. They assign a named category to
 * groups, clear it by group keys, and look groups up by keys, by name or in full. They also list,
 * update and delete categories and read a current category id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Categories
{
    public interface ICategoryDatabase
    {
        Task<Category> SetCategoryAsync(CategoryGroup[] groups, string name, CancellationToken cancellationToken);

        Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);

        Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken);

        Task<CategoryGroup[]> GetCategoryGroupsAsync(string name, CancellationToken cancellationToken);

        Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken);

        Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken);

        Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken);

        Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken);

        /// <summary>
        /// The nullable result lets an implementation return no current category id.
        /// </summary>
        Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken);
    }
}
