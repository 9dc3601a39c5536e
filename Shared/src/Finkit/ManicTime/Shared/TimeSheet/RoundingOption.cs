namespace Finkit.ManicTime.Shared.TimeSheet
{
    /// <summary>
    /// How a timesheet rounds durations; stored and carried over as its number.
    /// </summary>
    public enum RoundingOption
    {
    }
}
