using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.GoogleCalendar
{
    /// <summary>
    /// Calendar plugin data; CalendarsToShow may hold any number of entries.
    /// </summary>
    [Serializable]
    public class GoogleCalendarTextData
    {
        public int GroupColor { get; set; }
        public string TimelineKey { get; set; }
        public string[] CalendarsToShow { get; set; }
    }
}
