/*
 * Holds a pair of markers bounding a range, both ends inclusive, compared by value so two ranges
 * are equal when both bounds match in sequence and random value.
 */
namespace Shared.Storage
{
    public class RandomSequenceRange
    {
        /// <summary>
        /// From - inclusive
        /// </summary>
        public RandomSequence From { get; private set; }
        /// <summary>
        /// To - inclusive
        /// </summary>
        public RandomSequence To { get; private set; }

        public RandomSequenceRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequenceRange);
        }

        public override int GetHashCode()
        {
            return ((From != null ? From.GetHashCode() : 0)*397) ^ (To != null ? To.GetHashCode() : 0);
        }

        public bool Equals(RandomSequenceRange other)
        {
            // The static object.Equals treats two null bounds as equal and one null bound as
            // unequal.
            return other != null && Equals(From, other.From) && Equals(To, other.To);
        }
    }
}
