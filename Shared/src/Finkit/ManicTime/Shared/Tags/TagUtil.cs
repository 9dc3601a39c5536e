using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Tags
{
    /// <summary>
    /// A tag combination is its single tags joined with commas ("Client, Project"). A label is a
    /// single tag that starts with '#', such as the billable label.
    /// </summary>
    public static class TagUtil
    {
        private const string LabelPrefix = "#";

        /// <summary>
        /// The single tags of a combination, trimmed, without empty ones, each once whatever its
        /// casing (the first casing wins), in their order.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(this string tagCombination)
        {
            return (tagCombination ?? "").Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The single tags of all the combinations, each once whatever its casing (the first
        /// casing wins).
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasing(IEnumerable<string> tagCombinations)
        {
            return tagCombinations.SelectMany(GetAllSingleTagsInSingleCasingFromTagCombination).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// The combination of the single tags, as it is written in keys.
        /// </summary>
        public static string GetDisplayKey(this string[] tags)
        {
            return string.Join(", ", tags);
        }

        /// <summary>
        /// A single tag: it reads back as itself from a combination (not empty, no comma, no
        /// spaces around it).
        /// </summary>
        public static bool IsValidTag(string tag)
        {
            var tags = GetAllSingleTagsInSingleCasingFromTagCombination(tag);
            return tags.Length == 1 && tags[0] == tag;
        }

        public static IEnumerable<string> GetLabels(this IEnumerable<string> tags)
        {
            return tags.Where(IsLabel);
        }

        public static string[] GetDisplayKeyWithoutLabels(string[] tags)
        {
            return tags.Where(t => !IsLabel(t)).ToArray();
        }

        private static bool IsLabel(string tag)
        {
            return tag.StartsWith(LabelPrefix, StringComparison.Ordinal);
        }
    }
}
