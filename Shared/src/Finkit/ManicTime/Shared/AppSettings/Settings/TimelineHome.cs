namespace Finkit.ManicTime.Shared.AppSettings.Settings
{
    /// <summary>
    /// Where a shared timeline lives.
    /// </summary>
    public static class TimelineHome
    {
        public const string Device = "Device";
    }
}
