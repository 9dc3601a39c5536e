using Finkit.ManicTime.Shared.Tags;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Labels is the array as passed, not a copy; null stays null.
    /// </summary>
    public class TagLabelFilter
    {
        public TagLabelFilterType FilterType { get; }
        public string[] Labels { get; }

        public TagLabelFilter(TagLabelFilterType filterType, string[] labels)
        {
            FilterType = filterType;
            Labels = labels;
        }
    }
}
