using System;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar
{
    [Serializable]
    public class OutlookCalendarTextData
    {
        /// <summary>
        /// UseCategories is nullable, so older data may leave it unset.
        /// </summary>
        public List<OutlookCalendar> OutlookCalendars { get; set; }
        public bool? UseCategories { get; set; }
    }
}
