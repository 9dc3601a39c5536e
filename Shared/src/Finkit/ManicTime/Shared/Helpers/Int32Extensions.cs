using System.Collections.Generic;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class Int32Extensions
    {
        /// <summary>
        /// The numbers from this one to the given one, both included: 0.Through(2) gives 0, 1, 2.
        /// </summary>
        public static IEnumerable<int> Through(this int from, int to)
        {
            for (var i = from; i <= to; i++)
                yield return i;
        }
    }
}
