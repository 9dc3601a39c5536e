/*
 * Deserializes the Outlook calendar text and returns its two settings as a property map; the
 * plugin dispatcher calls it for the Outlook calendar source type.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar;
using System;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.OutlookCalendar
{
    /// <summary>
    /// Copies the calendars and the categories setting out of the stored Outlook text data.
    /// </summary>
    public static class OutlookCalendarHelper
    {
        public static Boolean MigrateTargetValues(string textData, out Dictionary<string, object> properties)
        {
            OutlookCalendarTextData data = OutlookCalendarTextData.DeserializeObject(textData);
            properties = new Dictionary<string, object>
            {
                { "OutlookCalendars", data.OutlookCalendars },
                { "UseCategories", data.UseCategories }
            };
            // Both keys are always added, whatever their values, and the method never returns
            // false.
            return true;
        }
    }
}
