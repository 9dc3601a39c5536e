using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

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

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static OutlookCalendarTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (OutlookCalendarTextData)new XmlSerializer(typeof(OutlookCalendarTextData)).Deserialize(reader);
        }
    }
}
