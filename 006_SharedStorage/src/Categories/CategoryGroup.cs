/*
 * Immutable category group together with its storage DTO. CategoryGroup holds the group's key,
 * display data, category id and the RandomSequence timestamp the caches compare; changes such as
 * SetCategory return a new object. CategoryGroupDto is the flat form: TimelineType and KeyHash
 * rebuild the CategoryGroupKey, the group type travels as an integer and the timestamp as
 * formatted text.
 */
using System;
using Shared.Storage.Reporting;

namespace Shared.Storage.Categories
{
    public class CategoryGroup
    {
        public int CategoryId { get; }

        public CategoryGroupKey CategoryGroupKey { get; }

        public string Key { get; }

        public string Name { get; }

        public ReportGroupType GroupType { get; }

        /// <summary>
        /// Null for a group created by CreateNew; the caches use it to order versions.
        /// </summary>
        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        public CategoryGroup(int categoryId, CategoryGroupKey categoryGroupKey, string key, string name, ReportGroupType groupType, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            CategoryId = categoryId;
            CategoryGroupKey = categoryGroupKey;
            Key = key;
            Name = name;
            GroupType = groupType;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        /// <summary>
        /// A new group has category id 0, no timestamp and the current UTC time.
        /// </summary>
        public static CategoryGroup CreateNew(CategoryGroupKey categoryGroupKey, string key, string name, ReportGroupType groupType)
        {
            return new CategoryGroup(
                categoryId: 0,
                categoryGroupKey: categoryGroupKey,
                key: key,
                name: name,
                groupType: groupType,
                timestamp: null,
                updatedUtcTime: DateTime.UtcNow
            );
        }

        public static CategoryGroup CreateFromDto(CategoryGroupDto dto)
        {
            // Parses the stored timestamp text back into a RandomSequence; the integer group type
            // is cast straight to ReportGroupType.
            return new CategoryGroup(
                dto.CategoryId, 
                new CategoryGroupKey(dto.TimelineType, dto.KeyHash), 
                dto.Key, 
                dto.Name,
                (ReportGroupType)dto.GroupType,
                RandomSequence.Parse(dto.Timestamp), 
                dto.UpdatedUtcTime
            );
        }

        public CategoryGroup SetCategory(int categoryId)
        {
            // Copies every field but the category id, keeping the timestamp, so the caches treat
            // the copy as the same version.
            return new CategoryGroup(categoryId: categoryId, categoryGroupKey: CategoryGroupKey, key: Key, name: Name, groupType: GroupType, timestamp: Timestamp, updatedUtcTime: UpdatedUtcTime);
        }
    }

    public class CategoryGroupDto
    {
        public int CategoryId { get; set; }

        public string Key { get; set; }
        
        public string Name { get; set; }

        public int GroupType { get; set; }

        public string TimelineType { get; set; }

        public string KeyHash { get; set; }

        public string Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public static CategoryGroupDto CreateFromCategoryGroup(CategoryGroup cg)
        {
            // Timestamp becomes null for a group without one; GroupType is cast through byte
            // before being stored as an int.
            return new CategoryGroupDto()
            {
                CategoryId = cg.CategoryId,
                Key = cg.Key,
                Name = cg.Name,
                GroupType = (byte)cg.GroupType,
                TimelineType = cg.CategoryGroupKey.TimelineType,
                KeyHash = cg.CategoryGroupKey.GroupKeyHash,
                Timestamp = cg.Timestamp?.Format(),
                UpdatedUtcTime = cg.UpdatedUtcTime
            };
        }
    }
}
