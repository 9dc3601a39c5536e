namespace Finkit.ManicTime.Shared.Intervals
{
    public static class Interval
    {
        /// <summary>
        /// Lets the compiler infer T, so callers write Interval.Create(a, b).
        /// </summary>
        public static Interval<T> Create<T>(T start, T end)
        {
            return new Interval<T>(start, end);
        }
    }
}
