/*
 * Storage shape of a tag combination list, with conversions in both directions. The stored
 * Timestamp string is parsed into a RandomSequence when the domain object is built. It is
 * formatted back when the DTO is built, where a null timestamp stays null, which the database code
 * reads as "not yet stored". CacheTimestamp passes through unchanged in both directions, and
 * CreateDto returns null for a null list.
 */
using System.Linq;
using Shared.Storage;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListDto
    {
        public int TagCombinationListId { get; set; }
        public string Timestamp { get; set; }
        public string CacheTimestamp { get; set; }
        public TagCombinationDto[] TagCombinations { get; set; }
        public TagCombinationList CreateTagCombinationList()
        {
            // The DTO's combination array goes to the constructor as it is, and Timestamp is
            // handed to RandomSequence.Parse even when it is null.
            return new TagCombinationList(
                this.TagCombinationListId,
                this.CacheTimestamp,
                this.TagCombinations,
                RandomSequence.Parse(this.Timestamp));
        }

        public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
        {
            if (tagCombinationList != null)
            {
                return new TagCombinationListDto
                {
                    TagCombinationListId = tagCombinationList.TagCombinationListId,
                    TagCombinations = tagCombinationList.TagCombinations.Select(TagCombinationDto.CreateDto).ToArray(),
                    CacheTimestamp = tagCombinationList.CacheTimestamp,
                    Timestamp = tagCombinationList.Timestamp?.Format()
                };
            }

            return null;
        }
    }
}
