namespace Finkit.ManicTime.Shared.TimeSheet
{
    /// <summary>
    /// How the FreshBooks tag source groups the time it sends; stored and carried over as its number.
    /// </summary>
    public enum FreshBooksSyncGroupOption
    {
    }
}
