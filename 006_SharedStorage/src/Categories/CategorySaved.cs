/*
 * Describes one category save as the category before and after it. At least one side must exist,
 * so CategoryId is always readable, and a null after-save value removes the category from the
 * cache.
 */
using System;

namespace Shared.Storage.Categories
{
    public class CategorySaved
    {
        public int CategoryId => CategoryBeforeSave?.CategoryId ?? CategoryAfterSave.CategoryId;

        public Category CategoryBeforeSave { get; }

        public Category CategoryAfterSave { get; }

        public CategorySaved(Category categoryBeforeSave, Category categoryAfterSave)
        {
            if (categoryBeforeSave == null && categoryAfterSave == null)
                throw new ArgumentNullException(nameof(categoryAfterSave));

            CategoryBeforeSave = categoryBeforeSave;
            CategoryAfterSave = categoryAfterSave;
        }
    }
}
