using System;
using System.IO;
using System.Xml.Serialization;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto
{
    /// <summary>
    /// Auto-tag timeline plugin data; the optional flags and values are null when not stored.
    /// </summary>
    [Serializable]
    public class AutoTagTimelineTextData
    {
        public string AllTags { get; set; }
        public string ApplicationTags { get; set; }
        public string TitleTags { get; set; }
        public int? Interval { get; set; }
        public bool? IsTagTransferEnabled { get; set; }
        public bool? IsCaseSensitive { get; set; }
        public bool? IsPcNameTaggingEnabled { get; set; }
        public bool? IsUserNameTaggingEnabled { get; set; }
        public long? LastTaggedTimeUtcTick { get; set; }

        /// <summary>
        /// Reads the timeline's text data, the XML that the plug-in stored for this class.
        /// </summary>
        public static AutoTagTimelineTextData DeserializeObject(string textData)
        {
            using (var reader = new StringReader(textData))
                return (AutoTagTimelineTextData)new XmlSerializer(typeof(AutoTagTimelineTextData)).Deserialize(reader);
        }
    }
}
