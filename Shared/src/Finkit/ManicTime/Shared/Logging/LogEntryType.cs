namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// Only two kinds; warnings have no entry type here.
    /// </summary>
    public enum LogEntryType
    {
        Info,
        Error
    }
}
