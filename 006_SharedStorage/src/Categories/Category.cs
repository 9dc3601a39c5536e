/*
 * Immutable category value. The constructor rejects a null name or one that is empty after
 * trimming, but it stores the name untrimmed. SetName builds a new instance with the same id,
 * timestamp and update time, so the new name goes through the same checks.
 */
using System;

namespace Shared.Storage.Categories
{
    public class Category
    {
        public int CategoryId { get; }
        public string Name { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }

        public Category(int categoryId, string name, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.Trim() == string.Empty) throw new ArgumentException("Category name cannot be empty.", nameof(name));
            CategoryId = categoryId;
            Name = name;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public Category SetName(string newName)
        {
            return new Category(CategoryId, newName, Timestamp, UpdatedUtcTime);
        }
    }
}
