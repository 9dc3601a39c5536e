using System;
using System.IO;
using System.Xml.Serialization;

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

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static GoogleCalendarTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (GoogleCalendarTextData)new XmlSerializer(typeof(GoogleCalendarTextData)).Deserialize(reader);
        }
    }
}
