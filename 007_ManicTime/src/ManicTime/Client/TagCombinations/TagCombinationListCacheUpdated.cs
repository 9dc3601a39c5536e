/*
 * Event payload carrying one tag combination list, stored as passed, with no null check.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListCacheUpdated
    {
        public TagCombinationList TagCombinationList { get; }
        public TagCombinationListCacheUpdated(TagCombinationList tagCombinationList)
        {
            this.TagCombinationList = tagCombinationList;
        }
    }
}
