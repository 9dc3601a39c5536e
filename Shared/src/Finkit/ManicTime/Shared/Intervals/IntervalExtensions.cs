using System;
using System.Collections.Generic;
using System.Linq;

namespace Finkit.ManicTime.Shared.Intervals
{
    public static class IntervalExtensions
    {
        /// <summary>
        /// Merges overlapping and touching intervals; the result is ordered by start. Empty
        /// intervals are dropped.
        /// </summary>
        public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
        {
            Interval<T> current = null;
            foreach (var interval in intervals.Where(i => i.Start.CompareTo(i.End) < 0).OrderBy(i => i.Start))
            {
                if (current == null)
                {
                    current = interval;
                }
                else if (interval.Start.CompareTo(current.End) <= 0)
                {
                    if (interval.End.CompareTo(current.End) > 0)
                        current = new Interval<T>(current.Start, interval.End);
                }
                else
                {
                    yield return current;
                    current = interval;
                }
            }
            if (current != null)
                yield return current;
        }

        /// <summary>
        /// The parts of the intervals that none of the subtracted intervals covers, ordered by
        /// start. Example: [1,10] less [3,5] gives [1,3] and [5,10].
        /// </summary>
        public static IEnumerable<Interval<T>> SubtractIntervals<T>(this IEnumerable<Interval<T>> intervals, IEnumerable<Interval<T>> subtract) where T : IComparable<T>
        {
            var subtracted = subtract.JoinIntervals().ToArray();
            foreach (var interval in intervals.JoinIntervals())
            {
                var start = interval.Start;
                foreach (var s in subtracted.Where(s => s.End.CompareTo(interval.Start) > 0 && s.Start.CompareTo(interval.End) < 0))
                {
                    if (s.Start.CompareTo(start) > 0)
                        yield return new Interval<T>(start, s.Start);
                    if (s.End.CompareTo(start) > 0)
                        start = s.End;
                }
                if (start.CompareTo(interval.End) < 0)
                    yield return new Interval<T>(start, interval.End);
            }
        }

        /// <summary>
        /// The parts of the interval that none of the given intervals covers, ordered by start.
        /// </summary>
        public static IEnumerable<Interval<T>> Subtract<T>(this Interval<T> interval, IEnumerable<Interval<T>> subtract) where T : IComparable<T>
        {
            return new[] { interval }.SubtractIntervals(subtract);
        }

        /// <summary>
        /// Every item with the others that overlap it (touching is no overlap), in the items'
        /// order; an item that overlaps none comes with an empty array.
        /// </summary>
        public static IEnumerable<Tuple<TItem, TOther[]>> GetOverlaps<TItem, TOther, T>(this IEnumerable<TItem> items, IEnumerable<TOther> others,
            Func<TItem, T> getStart, Func<TItem, T> getEnd, Func<TOther, T> getOtherStart, Func<TOther, T> getOtherEnd) where T : IComparable<T>
        {
            var otherArray = others.ToArray();
            return items.Select(item => Tuple.Create(item, otherArray
                .Where(o => getOtherStart(o).CompareTo(getEnd(item)) < 0 && getStart(item).CompareTo(getOtherEnd(o)) < 0)
                .ToArray()));
        }
    }
}
