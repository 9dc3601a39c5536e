using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.GoogleCalendar;
using System;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.GoogleCalendar
{
    public static class GoogleCalendarHelper
    {
        /// <summary>
        /// The stored timeline key becomes the new timeline key, so two timelines with the same key
        /// end up with the same key.
        /// </summary>
        public static Boolean MigrateTargetValues(string textData, out string viewTimelineKey, out Dictionary<string, object> properties)
        {
            var data = GoogleCalendarTextData.DeserializeObject(textData);

            viewTimelineKey = data.TimelineKey;

            properties = new Dictionary<string, object>
            {
                { "CalendarsToShow", data.CalendarsToShow },
                { "GroupColor", data.GroupColor }
            };
            return true;
        }
    }
}
