namespace Finkit.ManicTime.Shared.TimeSheet
{
    /// <summary>
    /// What a timesheet totals by; stored and carried over as its number.
    /// </summary>
    public enum TotalType
    {
    }
}
