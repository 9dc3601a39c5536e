using System;
using System.IO;
using System.Xml.Serialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves
{
    /// <summary>
    /// Plugin data where both members are kept as strings.
    /// </summary>
    [Serializable]
    public class MovesTextData
    {
        public string Credential { get; set; }
        public string MovesData { get; set; }

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static MovesTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (MovesTextData)new XmlSerializer(typeof(MovesTextData)).Deserialize(reader);
        }
    }
}
