/*
 * Describes one category group save as the group before and after it. The constructor requires at
 * least one side, so CategoryGroupKey can always be read, and a null after-save value makes the
 * caches remove the entry.
 */
using System;

namespace Shared.Storage.Categories
{
    public class CategoryGroupSaved
    {
        public CategoryGroupKey CategoryGroupKey => CategoryGroupBeforeSave?.CategoryGroupKey ?? CategoryGroupAfterSave.CategoryGroupKey;

        public CategoryGroup CategoryGroupBeforeSave { get; }

        public CategoryGroup CategoryGroupAfterSave { get; }

        public CategoryGroupSaved(CategoryGroup categoryGroupBeforeSave, CategoryGroup categoryGroupAfterSave)
        {
            if (categoryGroupBeforeSave == null && categoryGroupAfterSave == null)
                throw new ArgumentNullException(nameof(categoryGroupAfterSave));

            CategoryGroupBeforeSave = categoryGroupBeforeSave;
            CategoryGroupAfterSave = categoryGroupAfterSave;
        }
    }
}
