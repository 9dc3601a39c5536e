namespace Finkit.ManicTime.Shared.Intervals
{
    /// <summary>
    /// A span from Start to End, End not included.
    /// </summary>
    public class Interval<T>
    {
        public T Start { get; }
        public T End { get; }

        public Interval(T start, T end)
        {
            Start = start;
            End = end;
        }

        public override string ToString() => $"{Start} - {End}";
    }
}
