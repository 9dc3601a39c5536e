/*
 * Key of a category group: a timeline type plus a group key hash, compared by value so it can key
 * dictionaries and the caches. Format joins the two parts with '/', and Parse passes text to
 * SplitLast with '/' and uses the two parts it returns as timeline type and hash.
 */
using System;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Categories
{
    public class CategoryGroupKey
    {
        public string TimelineType { get; }

        public string GroupKeyHash { get; }

        public CategoryGroupKey(string timelineType, string groupKeyHash)
        {
            TimelineType = timelineType;
            GroupKeyHash = groupKeyHash;
        }

        public override bool Equals(object obj)
        {
            // An object of any other type becomes null and compares unequal.
            return Equals(obj as CategoryGroupKey);
        }

        protected bool Equals(CategoryGroupKey other)
        {
            return other != null
                && string.Equals(TimelineType, other.TimelineType) 
                && string.Equals(GroupKeyHash, other.GroupKeyHash);
        }

        public override int GetHashCode()
        {
            // Null parts hash as 0, in line with Equals treating two null parts as equal.
            return (TimelineType?.GetHashCode() ?? 0)*397 ^ (GroupKeyHash?.GetHashCode() ?? 0);
        }

        public string Format()
        {
            return TimelineType + "/" + GroupKeyHash;
        }

        public static CategoryGroupKey Parse(string value)
        {
            var s = value.SplitLast("/");
            return new CategoryGroupKey(s.Item1, s.Item2);
        }
    }
}
