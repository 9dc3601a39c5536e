/*
 * Tests whether a marker or a whole range falls inside another range; ends must match exactly,
 * while anything in between matches by sequence number alone.
 */
using System;

namespace Shared.Storage
{
    public static class RandomSequenceRangeExtensions
    {
        public static bool IsChangeInRange(this RandomSequenceRange range, RandomSequence changeId)
        {
            if(changeId == null)
                throw new ArgumentNullException(nameof(changeId));
                       
            // A null range contains nothing. For range (3,a)..(7,b), any marker with sequence 4 to
            // 6 is inside, but one with sequence 3 or 7 only if it equals that bound exactly.
            if(range == null)
                return false;

            // From - inclusive
            // To - inclusive
            return changeId.Equals(range.From) || changeId.Equals(range.To) ||
                   changeId.Sequence > range.From.Sequence && changeId.Sequence < range.To.Sequence;
        }

        public static bool IsContainedWithin(this RandomSequenceRange range, RandomSequenceRange outerRange)
        {
            // A null inner range counts as contained in anything, even a null outer range.
            if(range == null)
                return true;

            if(outerRange == null)
                return false;

            // From - inclusive
            // To - inclusive
            return (outerRange.From.Sequence < range.From.Sequence || outerRange.From.Equals(range.From)) &&
                   (outerRange.To.Sequence > range.To.Sequence || outerRange.To.Equals(range.To));
        }
    }
}
