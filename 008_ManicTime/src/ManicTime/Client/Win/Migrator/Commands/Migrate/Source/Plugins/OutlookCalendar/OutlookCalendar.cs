/*
 * Serializable Outlook calendar entry with a name, an integer color and an Outlook calendar id.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar
{
    /// <summary>
    /// Each item in OutlookCalendarTextData.OutlookCalendars is of this type.
    /// </summary>
    [Serializable]
    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }
}
