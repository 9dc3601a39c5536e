/*
 * Holds the activity report schema scripts as strings, each read from an embedded SQL resource by
 * its resource name. Versioned scripts sit alongside scripts whose names end in Drop or
 * GroupReportDrop.
 */
using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.ActivityReport
{
    public static class ActivityReportDbScripts
    {
        /// <summary>
        /// Every field is a static readonly initializer, so each resource is read once, when the
        /// class is first touched. A failing lookup then surfaces as a type initialization error.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0.sql", null);
        public static readonly string V1_0_0_0_GroupReportDrop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0_GroupReportDrop.sql", null);
        public static readonly string V1_0_1_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0.sql", null);
        public static readonly string V1_0_1_0_Drop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0_Drop.sql", null);
        public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_0_0_0.sql", null);
        public static readonly string V2_1_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_1_0_0.sql", null);
        public static readonly string V2_2_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_2_0_0.sql", null);
        public static readonly string V2_3_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_3_0_0.sql", null);
        public static readonly string V2_4_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_4_0_0.sql", null);
    }
}
