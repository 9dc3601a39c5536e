/*
 * Turns serialized auto-tag settings text into a name-to-value property map. The three tag
 * collections are always added, and Interval falls back to 30 when the text has none. The five
 * optional settings are added only when they carry a value.
 */
using System;
using System.Collections.Generic;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.AutoTagTimeline
{
    public static class AutoTagTimelineHelper
    {
        public static Boolean MigrateTargetValues(string textData, out Dictionary<string, object> properties)
        {
            AutoTagTimelineTextData data = AutoTagTimelineTextData.DeserializeObject(textData);
            properties = new Dictionary<string, object>
            {
                {"AllTags", data.AllTags},
                {"ApplicationTags", data.ApplicationTags},
                {"TitleTags", data.TitleTags},
                {"Interval", data.Interval ?? 30},
            };
            // A null setting is left out rather than stored as null, so a key's presence means the
            // text held that value.
            if (data.IsTagTransferEnabled != null)
                properties.Add("IsTagTransferEnabled", data.IsTagTransferEnabled);
            if (data.IsCaseSensitive != null)
                properties.Add("IsCaseSensitive", data.IsCaseSensitive);
            if (data.IsPcNameTaggingEnabled != null)
                properties.Add("IsPcNameTaggingEnabled", data.IsPcNameTaggingEnabled);
            if (data.IsUserNameTaggingEnabled != null)
                properties.Add("IsUserNameTaggingEnabled", data.IsUserNameTaggingEnabled);
            if (data.LastTaggedTimeUtcTick != null)
                properties.Add("LastTaggedTimeUtcTick", data.LastTaggedTimeUtcTick);

            // No path in this method returns false.
            return true;
            
        }
    }
}
