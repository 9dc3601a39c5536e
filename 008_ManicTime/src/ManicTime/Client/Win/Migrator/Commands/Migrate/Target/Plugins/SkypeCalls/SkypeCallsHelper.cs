/*
 * Supplies a fixed schema name for Skype call timelines and always succeeds.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Plugins.SkypeCalls
{
    public static class SkypeCallsHelper
    {
        public static Boolean MigrateTargetValues(out string schemaName)
        {
            schemaName = "SkypeCallsPlugin";
            return true;
        }
    }
}
