using System;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Instances hold no state; every call draws from the process-wide Random.Shared.
    /// </summary>
    public class ThreadSafeRandom
    {
        public int Next()
        {
            return Random.Shared.Next();
        }

        /// <summary>
        /// The result lies in [0, maxValue); zero gives 0, and a negative maxValue throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public int Next(int maxValue)
        {
            return Random.Shared.Next(maxValue);
        }
    }
}
