using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting
{
    /// <summary>
    /// Embedded scripts for each schema version of the report tables, together with matching drop
    /// scripts.
    /// </summary>
    public static class EntityReportDbScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0.sql", null);
        public static readonly string V1_0_0_0_Drop = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0_Drop.sql", null);
        public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V2_0_0_0.sql", null);
    }
}
