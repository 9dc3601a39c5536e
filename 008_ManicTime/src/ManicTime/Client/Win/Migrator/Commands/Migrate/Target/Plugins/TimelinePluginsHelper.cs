/*
 * Picks a per-plugin helper by the timeline's source type name to produce its target key, address,
 * schema name and properties. Defaults are set first: the passed key, the timeline's type name as
 * schema, its address unchanged and null properties. Each helper overwrites only the outputs
 * passed to it, so the rest keep these defaults. The helper's result becomes the method's result.
 */
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.Moves;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.OutlookCalendar;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.AutoTagTimeline;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeCalendar;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ExchangeConversationHistoryCalls;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.GoogleCalendar;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.Moves;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.OutlookCalendar;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.ServerTimeline;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.SkypeCalls;
using System;
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins
{
    public static class TimelinePluginsHelper
    {
        public static Boolean MigrateTargetValues(SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, out string viewTimelineKey, out string sourceAddress, out string schemaName, out Dictionary<string, object> properties)
        {
            viewTimelineKey = timelineKey;
            schemaName = sourceTimeline.TypeName;
            sourceAddress = sourceTimeline.SourceAddress;
            // Cases that yield no properties, such as server and Skype timelines, return with this
            // null.
            properties = null;
            string pluginName = sourceTimeline.SourceTypeName;
            if (pluginName != null)
            {
                switch (pluginName)
                {
                    // Replaces both key and address. On a false result the key may already be null
                    // or the address's key part, not the passed key.
                    case "servertimeline":
                        return ServerTimelineHelper.MigrateTargetValues(
                            sourceTimeline,
                            out viewTimelineKey,
                            out sourceAddress,
                            migrationInfo);
                    // Like the other text-data cases, only properties change here; key, address
                    // and schema keep their defaults.
                    case "microsoftoutlookcalendar":
                        return OutlookCalendarHelper.MigrateTargetValues(
                            sourceTimeline.TextData,
                            out properties);
                    // This is the only mixed-case name, and matching is exact, so for example
                    // "skypecallsplugin" falls through to false.
                    case "SkypeCallsPlugin":
                        return SkypeCallsHelper.MigrateTargetValues(out schemaName);
                    case "microsoftexchangeconversationhistorycalls":
                        return ExchangeConversationHistoryCallsHelper.MigrateTargetValues(
                            sourceTimeline.TextData,
                            out properties);
                    // The only case that replaces both the view key and the properties.
                    case "googlecalendar":
                        return GoogleCalendarHelper.MigrateTargetValues(
                            sourceTimeline.TextData, 
                            out viewTimelineKey, 
                            out properties);
                    case "moves":
                        return MovesHelper.MigrateTargetValues(
                            sourceTimeline.TextData,
                            out properties);
                    case "microsoftexchangecalendar":
                        return ExchangeCalendarHelper.MigrateTargetValues(
                            sourceTimeline.TextData,
                            out properties);
                    case "autotagtimeline":
                        return AutoTagTimelineHelper.MigrateTargetValues(
                            sourceTimeline.TextData,
                            out properties);
                }
            }
            // Reached for a null name and any name not listed, with all defaults in place.
            return false;
        }
    }
}
