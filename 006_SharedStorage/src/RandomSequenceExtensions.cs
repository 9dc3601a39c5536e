/*
 * Advances a marker to the next sequence with a fresh random value, or starts at sequence 1 when
 * null.
 */
namespace Shared.Storage
{
    public static class RandomSequenceExtensions
    {
        public static RandomSequence Next(this RandomSequence current)
        {
            if (current != null)
                return new RandomSequence(current.Sequence + 1);

            return RandomSequence.CreateNew();
        }
    }
}
