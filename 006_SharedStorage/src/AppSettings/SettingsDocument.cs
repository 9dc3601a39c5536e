/*
 * Data shape for one stored settings document: key, owner, update time, version timestamp and
 * serialized content.
 */
using System;

namespace Shared.Storage.AppSettings
{
    public class SettingsDocument
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public string Timestamp { get; set; }
        public string Content { get; set; }
    }
}
