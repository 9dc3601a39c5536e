/*
 * Storage form of a tag combination, converting in both directions. Both directions pass the same
 * tags array reference on rather than copying it. CreateDto turns a null combination into null
 * instead of throwing.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationDto
    {
        public string[] Tags { get; }
        public string Notes { get; }
        public TagCombinationDto(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }

        public TagCombination CreateTagCombination()
        {
            return new TagCombination(Tags, Notes);
        }

        public static TagCombinationDto CreateDto(TagCombination tagCombination)
        {
            if (tagCombination != null)
            {
                return new TagCombinationDto(tagCombination.Tags, tagCombination.Notes);
            }

            return null;
        }
    }
}
