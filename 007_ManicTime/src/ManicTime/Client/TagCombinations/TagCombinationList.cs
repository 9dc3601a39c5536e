/*
 * Represents a stored tag combination list: its id, the cache tag used for conditional fetches,
 * its combinations and a RandomSequence timestamp. One constructor builds combinations from DTOs.
 * The other splits each raw combination string into single tags in one casing and gives every
 * combination the same notes. A null combination array makes the LINQ Select throw.
 */
using System.Linq;
using Finkit.ManicTime.Shared.Tags;
using Shared.Storage;
namespace ManicTime.Client.TagCombinations
{
  public class TagCombinationList
  {
    public TagCombinationList(int tagCombinationListId, string cacheTimestamp, TagCombinationDto[] tagCombinations, RandomSequence timestamp)
    {
      TagCombinationListId = tagCombinationListId;
      CacheTimestamp = cacheTimestamp;
      TagCombinations = tagCombinations.Select(x => x.CreateTagCombination()).ToArray();
      Timestamp = timestamp;
    }

    public TagCombinationList(int tagCombinationListId, string cacheTimestamp, string[] tagCombinations, string notes, RandomSequence timestamp)
    {
      TagCombinationListId = tagCombinationListId;
      CacheTimestamp = cacheTimestamp;
      TagCombinations = tagCombinations.Select(tc => new TagCombination(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc), notes)).ToArray();
      Timestamp = timestamp;
    }

    public int TagCombinationListId { get; }

    public string CacheTimestamp { get; }

    public TagCombination[] TagCombinations { get; }

    public RandomSequence Timestamp { get; }
  }
}
