/*
 * Mutable result row for the recent-tags report, carrying a tag combination, its notes and its
 * change sequence.
 */
using Finkit.ManicTime.Shared.Tags;

namespace Shared.Storage.Reporting.ReportQueries.RecentTags
{
    public class RecentTagsReportResult
    {
        public string TagCombination { get; set; }

        public string Notes { get; set; }

        public int ChangeSequence { get; set; }

        /// <summary>
        /// Recomputed on each read through TagUtil; null when TagCombination is null or empty.
        /// </summary>
        public string[] Tags
        {
            get { return GetTagsFromTagCombination(); }
        }

        private string[] GetTagsFromTagCombination()
        {
            if (string.IsNullOrEmpty(TagCombination))
            {
                return null;
            }

            return TagUtil.GetDisplayKeyWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagCombination));
        }
    }
}
