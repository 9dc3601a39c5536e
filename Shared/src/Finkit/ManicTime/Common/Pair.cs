using System;

namespace Finkit.ManicTime.Common
{
    /// <summary>
    /// First and Second read Item1 and Item2. Equality and hashing come from Tuple.
    /// </summary>
    public class Pair<TFirst, TSecond> : Tuple<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second) : base(first, second)
        {
        }

        public TFirst First => Item1;

        public TSecond Second => Item2;
    }
}
