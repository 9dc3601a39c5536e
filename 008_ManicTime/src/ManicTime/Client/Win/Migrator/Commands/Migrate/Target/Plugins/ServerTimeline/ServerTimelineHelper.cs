/*
 * Rewrites a server timeline address of the form "id?key" into a URL built from the value mapped
 * to that id. It fails when the address doesn't split into exactly two parts, when the id isn't an
 * integer or isn't mapped, or when another target timeline already uses the key.
 */
using System;
using System.Linq;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ServerTimeline
{
    public static class ServerTimelineHelper
    {
        public static Boolean MigrateTargetValues(SourceTimeline sourceTimeline,
            out string timelineKey, out string sourceAddress, MigrationInfo migrationInfo)
        {
            timelineKey = null;

            sourceAddress = sourceTimeline.SourceAddress;

            string[] parts = sourceAddress.Split(new [] { '?' });
            if (parts.Length != 2)
                return false;

            int timelineId;
            if (!Int32.TryParse(parts[0], out timelineId))
                return false;

            string originalTimelineKey;
            if (!migrationInfo.TimelineKeyMapping.TryGetValue(timelineId, out originalTimelineKey))
                return false;

            string targetKey = parts[1];
            // Set before the duplicate check, so that failure still hands the key back to the
            // caller.
            timelineKey = targetKey;
            

            if (migrationInfo.SourceTimelineIdToTargetTimelineMap.Values.Any(
                x => x.TimelineKey == targetKey))
            {
                return false;
            }

            // For example, "12?abc" with 12 mapped to "h" yields "h/api/timelines/abc".
            sourceAddress = originalTimelineKey + "/api/timelines/" + timelineKey;

            return true;
        }
    }
}
