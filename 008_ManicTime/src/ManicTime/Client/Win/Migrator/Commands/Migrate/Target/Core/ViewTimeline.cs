/*
 * Plain data carrier for one timeline: every member is an auto-property with a public setter, so
 * an instance is filled field by field and does no checking.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Common;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public class ViewTimeline
    {
        public int TimelineId { get; set; }
        public string TimelineKey { get; set; }
        public string SchemaName { get; set; }
        public string BaseSchemaName { get; set; }
        public string DisplayName { get; set; }
        public int DisplayOrder { get; set; }
        public string SourceType { get; set; }
        public string SourceAddress { get; set; }
        public int UpdateInterval { get; set; }
        public string Timestamp { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        /// <summary>
        /// Stays null unless a caller assigns a dictionary.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; }
    }
}
