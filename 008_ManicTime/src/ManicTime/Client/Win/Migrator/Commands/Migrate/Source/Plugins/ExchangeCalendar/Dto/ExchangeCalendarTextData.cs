using System;
using System.IO;
using System.Xml.Serialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeCalendar.Dto
{
    /// <summary>
    /// Exchange calendar plugin data: the account's basic options.
    /// </summary>
    [Serializable]
    public class ExchangeCalendarTextData
    {
        public ExchangeCalendarBasicOptions BasicOptions { get; set; }

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static ExchangeCalendarTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (ExchangeCalendarTextData)new XmlSerializer(typeof(ExchangeCalendarTextData)).Deserialize(reader);
        }
    }
}
