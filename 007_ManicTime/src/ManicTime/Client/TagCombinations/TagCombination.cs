/*
 * Immutable pair of a tag array and notes text, stored as given, with no copying or validation.
 */
namespace ManicTime.Client.TagCombinations
{
    public class TagCombination
    {
        public string[] Tags { get; }
        public string Notes { get; }
        public TagCombination(string[] tags, string notes)
        {
            Tags = tags;
            Notes = notes;
        }
    }
}
