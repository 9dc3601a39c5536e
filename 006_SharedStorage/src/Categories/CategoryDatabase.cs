/*
 * Stores categories, and the category groups assigned to them, as two document types in one
 * DocumentDatabase. Each write is reported to an observer as a before/after pair: before is null
 * for inserts and after is null for deletes. Categories are found by an upper-cased name key. Each
 * group has an id formatted from its timeline type and key hash, plus an index that holds its
 * category id, so all groups of a category can be queried. SetCategoryAsync finds or creates a
 * category by its trimmed name and then upserts the groups under it. DeleteCategoryAsync removes a
 * category's groups before the category itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Categories
{
    public class CategoryDatabase : ICategoryDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<CategorySaved> _categorySavedObserver;
        private readonly IObserver<CategoryGroupSaved> _categoryGroupSavedObserver;

        public CategoryDatabase(DocumentDatabase documentDatabase, IObserver<CategorySaved> categorySavedObserver, IObserver<CategoryGroupSaved> categoryGroupSavedObserver)
        {
            _documentDatabase = documentDatabase;
            _categorySavedObserver = categorySavedObserver;
            _categoryGroupSavedObserver = categoryGroupSavedObserver;
            // Id, timestamp and update time are not serialized; the metadata callback below copies
            // them from the document metadata onto the DTO. The timestamp rule parses a timestamp
            // string, advances it with Next and formats it again.
            _documentDatabase.Configure(DocumentConfiguration.Create<CategoryDto>()
                .SetDocumentType("Category")
                .SetId(u => u.CategoryId, serialize: false)
                .SetComputedKey(u => GetCategoryKey(u.Name))
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, serialize: false)
                .SetUpdateDocumentMetadata((c, dm) =>
                {
                    c.CategoryId = Convert.ToInt32(dm.Id);
                    c.Timestamp = dm.Timestamp;
                    c.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return c;
                }));
            // The group id is computed from timeline type and key hash, and the category id
            // becomes the document index. None of these is serialized, so the callback rebuilds
            // them by parsing the id and converting the index back to an int.
            _documentDatabase.Configure(DocumentConfiguration.Create<CategoryGroupDto>()
                .SetDocumentType("CategoryGroup")
                .SetComputedId(u => new CategoryGroupKey(u.TimelineType, u.KeyHash).Format())
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .DoNotSerialize(u => u.KeyHash)
                .DoNotSerialize(u => u.TimelineType)
                .DoNotSerialize(u => u.CategoryId)
                .SetComputedIndex(i => i.CategoryId.ToString())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime, serialize: false)
                .SetUpdateDocumentMetadata((ct, dm) =>
                {
                    var id = CategoryGroupKey.Parse(dm.Id);
                    ct.CategoryId = Convert.ToInt32(dm.Index);
                    ct.TimelineType = id.TimelineType;
                    ct.KeyHash = id.GroupKeyHash;
                    ct.Timestamp = dm.Timestamp;
                    ct.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return ct;
                }));
        }

        /// <summary>
        /// Upper-casing with the invariant culture makes name lookups case-insensitive: "Email" and
        /// "email" both map to the key "EMAIL" and resolve to the same category.
        /// </summary>
        private static string GetCategoryKey(string categoryName)
        {
            return categoryName.ToUpperInvariant();
        }

        public async Task<Category> SetCategoryAsync(CategoryGroup[] groups, string categoryName, CancellationToken cancellationToken)
        {
            Category category;
            using (Profiler.Task($"{nameof(CategoryDatabase)}.SetCategory (categoryName)"))
            {
                // A null name stays null and a whitespace-only name becomes empty; both are
                // rejected before any read.
                var categoryNameToSave = GetCategoryName(categoryName);
                if (string.IsNullOrEmpty(categoryNameToSave))
                {
                    throw new ArgumentException(nameof(categoryName));
                }
                // When no stored category has the same key, a new one is created, and
                // InsertCategoryAsync reports the creation.
                category = await FindCategoryAsync(categoryNameToSave, cancellationToken).ConfigureAwait(false);

                if (category == null)
                {
                    category = await InsertCategoryAsync(categoryNameToSave, cancellationToken).ConfigureAwait(false);
                }

                // Each group is rebuilt with SetCategory to point at the resolved id before it is
                // saved. An empty array saves nothing but still returns the category.
                await SetCategoryAsync(groups.Select(g => g.SetCategory(category.CategoryId)).ToArray(), cancellationToken).ConfigureAwait(false);
            }

            return category;
        }

        /// <summary>
        /// Upserts groups by key. Existing groups are loaded in one batched read; they are updated
        /// with the stored copy as the before value, and the rest are created with a null before
        /// value. Saves run one at a time in array order, so if one throws, the groups after it are
        /// neither written nor reported.
        /// </summary>
        private async Task SetCategoryAsync(CategoryGroup[] groups, CancellationToken cancellationToken)
        {
            if (groups.Length == 0)
            {
                return;
            }
            using (Profiler.Task($"{nameof(CategoryDatabase)}.SetCategory"))
            {
                var existingGroups = await GetCategoryGroupsAsync(groups.Select(g => g.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
                // ToDictionary throws on duplicate keys; the read removes repeated requested keys,
                // so each key appears once when the store holds one document per id.
                var existingGroupsByGroupKeys = existingGroups.ToDictionary(g => g.CategoryGroupKey);

                var update = groups.Where(g => existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).ToArray();
                var insert = groups.Where(g => !existingGroupsByGroupKeys.ContainsKey(g.CategoryGroupKey)).ToArray();

                foreach (var item in update)
                {
                    var saved = await _documentDatabase.UpdateAsync(CategoryGroupDto.CreateFromCategoryGroup(item), cancellationToken).ConfigureAwait(false);
                    // The after value is built from the DTO the database returns, so observers see
                    // the stored metadata rather than the input group's.
                    _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(existingGroupsByGroupKeys[item.CategoryGroupKey], CategoryGroup.CreateFromDto(saved)));
                }

                foreach (var item in insert)
                {
                    var saved = await _documentDatabase.CreateAsync(CategoryGroupDto.CreateFromCategoryGroup(item), cancellationToken).ConfigureAwait(false);
                    _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(null, CategoryGroup.CreateFromDto(saved)));
                }
            }
        }

        /// <summary>
        /// Keys are processed in batches of 100; for example, 250 keys give batches of 100, 100 and
        /// 50. Each batch is read first, so only stored groups are deleted and each one is reported
        /// in full with a null after value. Keys with no stored group are skipped without a
        /// notification.
        /// </summary>
        public async Task ClearCategoryAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
        {
            if (groupKeys.Length == 0)
            {
                return;
            }

            using (Profiler.Task($"{nameof(CategoryDatabase)}.ClearCategory"))
            {
                var batches = groupKeys.Batch(100);
                foreach (var batch in batches)
                {
                    var categoryGroups = await GetCategoryGroupsAsync(batch, cancellationToken).ConfigureAwait(false);
                    await _documentDatabase.DeleteAsync<CategoryGroupDto>(DocumentQuery.All.WithIds(categoryGroups.Select(x => x.CategoryGroupKey.Format()).ToArray()), cancellationToken)
                        .ConfigureAwait(false);

                    categoryGroups.Each(cg => _categoryGroupSavedObserver.OnNext(new CategoryGroupSaved(cg, null)));
                }
            }
        }

        /// <summary>
        /// Repeated keys are removed, as judged by CategoryGroupKey equality, and ids are then
        /// queried 100 at a time with a cancellation check before each query. Keys with no stored
        /// group are absent from the result, so it can be shorter than the input. An empty input
        /// returns an empty array without querying.
        /// </summary>
        public async Task<CategoryGroup[]> GetCategoryGroupsAsync(CategoryGroupKey[] groupKeys, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.GetCategoryGroups (groupKeys)"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = new System.Collections.Generic.List<CategoryGroup>();
                var batches = groupKeys
                    .Distinct()
                    .Batch(100);
                foreach (var batch in batches)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var groups = await _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All.WithIds(batch.Select(x => x.Format()).ToArray()), cancellationToken).ConfigureAwait(false);
                    result.AddRange(groups.Select(CategoryGroup.CreateFromDto));
                }

                return result.ToArray();
            }
        }

        public async Task<CategoryGroup[]> GetCategoryGroupsAsync(string categoryName, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.GetCategoryGroups (categoryName)"))
            {
                // The name goes through GetCategoryKey without the trimming that SetCategoryAsync
                // applies; an unknown name yields an empty array.
                var dto = await GetCategoryByNameAsync(categoryName, cancellationToken).ConfigureAwait(false);
                if (dto == null)
                {
                    return new CategoryGroup[0];
                }

                var groups = await _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All.WithIndex(dto.CategoryId.ToString()), cancellationToken).ConfigureAwait(false);
                return groups.Select(CategoryGroup.CreateFromDto).ToArray();
            }
        }

        public async Task<CategoryGroup[]> GetAllCategoryGroupsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.GetAllCategoryGroups"))
            {
                var groups = await _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                return groups.Select(CategoryGroup.CreateFromDto).ToArray();
            }
        }

        public async Task<Category[]> GetAllCategoriesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.GetAllCategories"))
            {
                var dtos = await _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                return dtos.Select(c => c.CreateCategory()).ToArray();
            }
        }

        /// <summary>
        /// The name is trimmed and rejected if it ends up null or empty, and the trimmed form is
        /// what gets saved. The stored copy is read first to serve as the before value; it is null
        /// when no category has that id.
        /// </summary>
        public async Task UpdateCategoryAsync(Category category, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.UpdateCategory"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var categoryNameToSave = GetCategoryName(category.Name);
                if (string.IsNullOrEmpty(categoryNameToSave))
                {
                    throw new ArgumentException("categoryName");
                }

                var categoryBeforeSave = await GetCategoryAsync(category.CategoryId, cancellationToken).ConfigureAwait(false);
                var dto = CategoryDto.CreateFromCategory(category);
                dto.Name = categoryNameToSave;
                var saved = (await _documentDatabase.UpdateAsync(dto, cancellationToken).ConfigureAwait(false)).CreateCategory();
                _categorySavedObserver.OnNext(new CategorySaved(categoryBeforeSave, saved));
            }
        }

        /// <summary>
        /// Does nothing when the id is not stored. Otherwise ClearCategoryAsync clears and reports
        /// each group, then the category document is deleted and reported last with a null after
        /// value.
        /// </summary>
        public async Task DeleteCategoryAsync(int categoryId, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.DeleteCategory"))
            {
                var categoryBeforeSave = await GetCategoryAsync(categoryId, cancellationToken).ConfigureAwait(false);
                if (categoryBeforeSave != null)
                {
                    var toDelete = (await _documentDatabase.GetAsync<CategoryGroupDto>(DocumentQuery.All.WithIndex(categoryId.ToString()), cancellationToken).ConfigureAwait(false))
                        .Select(CategoryGroup.CreateFromDto)
                        .ToArray();

                    await ClearCategoryAsync(toDelete.Select(cg => cg.CategoryGroupKey).ToArray(), cancellationToken).ConfigureAwait(false);
                    await _documentDatabase.DeleteAsync<CategoryDto>(DocumentQuery.All.WithIds(categoryId.ToString()), cancellationToken).ConfigureAwait(false);
                    _categorySavedObserver.OnNext(new CategorySaved(categoryBeforeSave, null));
                }
            }
        }

        /// <summary>
        /// Passes the database's current sequence value for the category document type through
        /// unchanged, including null.
        /// </summary>
        public async Task<int?> GetCurrentCategoryIdAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(CategoryDatabase)}.GetCurrentCategoryId"))
            {
                return await _documentDatabase.GetCurrentSequenceValueAsync<CategoryDto>(cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<Category> GetCategoryAsync(int categoryId, CancellationToken cancellationToken)
        {
            var dtos = await _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All.WithIds(categoryId.ToString()), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when nothing matches and throws if more than one document
            // matches.
            return dtos.SingleOrDefault()?.CreateCategory();
        }

        private async Task<Category> FindCategoryAsync(string categoryName, CancellationToken cancellationToken)
        {
            var dto = await GetCategoryByNameAsync(categoryName, cancellationToken).ConfigureAwait(false);
            return dto?.CreateCategory();
        }

        private async Task<CategoryDto> GetCategoryByNameAsync(string categoryName, CancellationToken cancellationToken)
        {
            // Lookup is by computed key, so an unknown name gives null and two documents sharing a
            // key make SingleOrDefault throw.
            var dtos = await _documentDatabase.GetAsync<CategoryDto>(DocumentQuery.All.WithKeys(GetCategoryKey(categoryName)), cancellationToken).ConfigureAwait(false);
            return dtos.SingleOrDefault();
        }

        private async Task<Category> InsertCategoryAsync(string categoryName, CancellationToken cancellationToken)
        {
            // Only the name is set; the metadata callback fills in id, timestamp and update time
            // on the returned DTO, and that DTO is what gets reported.
            var category = await _documentDatabase.CreateAsync(new CategoryDto { Name = categoryName }, cancellationToken).ConfigureAwait(false);
            var result = category.CreateCategory();
            _categorySavedObserver.OnNext(new CategorySaved(null, result));
            return result;
        }

        private string GetCategoryName(string name)
        {
            // Null stays null; "  Work " becomes "Work".
            return name?.Trim();
        }
    }
}
