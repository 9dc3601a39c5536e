using System;

namespace Finkit.ManicTime.Common
{
    /// <summary>
    /// First, Second and Third read Item1 to Item3. Equality comes from Tuple.
    /// </summary>
    public class Triple<TFirst, TSecond, TThird> : Tuple<TFirst, TSecond, TThird>
    {
        public Triple(TFirst first, TSecond second, TThird third) : base(first, second, third)
        {
        }

        public TFirst First => Item1;

        public TSecond Second => Item2;

        public TThird Third => Item3;
    }
}
