using System;
using System.IO;
using System.Xml.Serialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto
{
    /// <summary>
    /// Wrapper holding the single call-history plugin account.
    /// </summary>
    [Serializable]
    public class ExchangeConversationHistoryCallsTextData
    {
        public ExchangeConversationHistoryCalls ExchangeConversationHistoryCalls { get; set; }

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static ExchangeConversationHistoryCallsTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (ExchangeConversationHistoryCallsTextData)new XmlSerializer(typeof(ExchangeConversationHistoryCallsTextData)).Deserialize(reader);
        }
    }
}
