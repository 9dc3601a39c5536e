/*
 * Serializable mirror of Category. CreateCategory parses the string Timestamp into a
 * RandomSequence, and CreateFromCategory formats it back, returning null for a null category and
 * keeping a null timestamp as null.
 */
using System;

namespace Shared.Storage.Categories
{
    public class CategoryDto
    {
        public int CategoryId { get; set; }
        public string Name { get; set; }
        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public Category CreateCategory()
        {
            return new Category(CategoryId, Name, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
        }

        public static CategoryDto CreateFromCategory(Category category)
        {
            return category == null
                ? null
                : new CategoryDto
                {
                    CategoryId = category.CategoryId,
                    Name = category.Name,
                    Timestamp = category.Timestamp?.Format(),
                    UpdatedUtcTime = category.UpdatedUtcTime
                };
        }
    }
}
