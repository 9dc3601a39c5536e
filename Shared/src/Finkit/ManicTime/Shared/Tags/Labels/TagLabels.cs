using System;
using System.Linq;

namespace Finkit.ManicTime.Shared.Tags.Labels
{
    public static class TagLabels
    {
        public const string Billable = "#billable";

        /// <summary>
        /// True when one of the combination's single tags is the billable label, in any casing.
        /// </summary>
        public static bool IsBillable(string tagCombination)
        {
            return tagCombination.GetAllSingleTagsInSingleCasingFromTagCombination()
                .Any(t => t.Equals(Billable, StringComparison.OrdinalIgnoreCase));
        }
    }
}
