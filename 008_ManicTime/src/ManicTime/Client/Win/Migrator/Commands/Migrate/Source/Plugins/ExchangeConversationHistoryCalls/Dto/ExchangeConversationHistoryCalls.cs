/*
 * Plain data about one Exchange conversation history source: its name, user name, encrypted
 * password and a URL that is kept out of the stored XML.
 */
using System;
using System.Xml.Serialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.ExchangeConversationHistoryCalls.Dto
{
    [Serializable]
    public class ExchangeConversationHistoryCalls
    {
        public string Name { get; set; }

        public string Username { get; set; }

        public string EncryptedPassword { get; set; }

        /// <summary>
        /// XmlSerializer skips this property, so Url is never read from the stored XML and stays
        /// null after deserializing unless code sets it.
        /// </summary>
        [XmlIgnore]
        public string Url { get; set; }
    }
}
