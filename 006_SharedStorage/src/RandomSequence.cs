/*
 * Models a version marker made of an increasing sequence number plus a random value, so two
 * markers created independently with the same sequence still differ. Markers are immutable; new
 * ones come from CreateNew, NextMin, WithNewSequence or Parse, and equality and hashing use both
 * fields. Format and Parse round-trip the pair as text such as "5,123", which parses to Sequence 5
 * and RandomValue 123.
 */
using System;
using Finkit.ManicTime.Shared;

namespace Shared.Storage
{
    public class RandomSequence
    {
        /// <summary>
        /// One generator is shared by every instance and supplies the random part for the internal
        /// constructor.
        /// </summary>
        private static readonly ThreadSafeRandom _random = new ThreadSafeRandom();

        public int Sequence { get; }
        public int RandomValue { get; }

        internal RandomSequence(int sequence) : this(sequence, _random.Next())
        {
            
        }
        
        public RandomSequence(int sequence, int randomValue)
        {
            Sequence = sequence;
            RandomValue = randomValue;
        }

        /// <summary>
        /// Creates new random sequence with random random value.
        /// </summary>
        public static RandomSequence CreateNew()
        {
            return new RandomSequence(1);
        }

        /// <summary>
        /// Creates next sequence with zero random value.
        /// </summary>
        public RandomSequence NextMin()
        {
            return new RandomSequence(Sequence + 1, 0);
        }

        public static readonly RandomSequence Zero = new RandomSequence(0, 0); 

        /// <summary>
        /// Creates new random sequence with new sequence id
        /// </summary>
        public RandomSequence WithNewSequence(int newSequence)
        {
            // Returning the same instance when the sequence is unchanged avoids an allocation; the
            // random value is carried over either way.
            if (newSequence == Sequence)
                return this;
            
            return new RandomSequence(newSequence, RandomValue);
        }

        public bool IsEqualOrGreaterThan(RandomSequence other)
        {
            if(other == null)
                throw new ArgumentNullException(nameof(other));

            // Ordering looks only at Sequence: a higher sequence wins regardless of random value,
            // while an equal sequence counts only if the random value also matches, so (4,7) is
            // not equal or greater than (4,8), nor the reverse.
            return other.Sequence < Sequence || other.Equals(this);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequence);
        }

        protected bool Equals(RandomSequence other)
        {
            return other != null && Sequence == other.Sequence && RandomValue == other.RandomValue;
        }

        public override int GetHashCode()
        {
            return Sequence*397 ^ RandomValue.GetHashCode();
        }

        public override string ToString()
        {
            return this.Format();
        }

        /// <summary>
        /// Formats random sequence as parseable string. 
        /// </summary>
        public string Format()
        {
            return Format(Sequence, RandomValue);
        }

        public static string Format(int sequence, int randomValue)
        {
            return $"{sequence},{randomValue}";
        }

        /// <summary>
        /// Parses random sequence from string. 
        /// </summary>
        public static RandomSequence Parse(string value)
        {
            if (value == null)
                return null;

            var commaIndex = value.IndexOf(",", StringComparison.Ordinal);
            // Rejects a missing comma or one at the first or last position, as in ",5" or "5,";
            // with a second comma, as in "1,2,3", the tail "2,3" fails int parsing and also
            // throws.
            if(commaIndex < 1 || commaIndex == value.Length - 1)
                throw new ArgumentException("Invalid value: " + value, nameof(value));

            int id;
            if(!int.TryParse(value.Substring(0, commaIndex), out id) || id < 0)
                throw new ArgumentException("Invalid value: " + value, nameof(value));

            int randomValue;
            if(!int.TryParse(value.Substring(commaIndex + 1), out randomValue) || randomValue < 0)
                throw new ArgumentException("Invalid value: " + value, nameof(value));

            return new RandomSequence(id, randomValue);
        }
    }
}
