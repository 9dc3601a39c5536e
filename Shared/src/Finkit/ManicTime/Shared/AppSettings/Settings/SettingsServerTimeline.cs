namespace Finkit.ManicTime.Shared.AppSettings.Settings
{
    /// <summary>
    /// A timeline type that a server shares, from the device's timelines unless Home names
    /// another home.
    /// </summary>
    public class SettingsServerTimeline
    {
        public string SchemaName { get; set; }

        public string Home { get; set; }

        public bool Includes(string timelineType, string timelineHome)
        {
            return SchemaName == timelineType && (Home ?? TimelineHome.Device) == timelineHome;
        }
    }
}
