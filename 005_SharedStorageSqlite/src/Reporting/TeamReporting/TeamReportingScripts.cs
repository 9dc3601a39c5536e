using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.TeamReporting
{
    public static class TeamReportingScripts
    {
        /// <summary>
        /// Embedded schema script for team reporting, loaded once on first use.
        /// </summary>
        public static readonly string V1_0_0_0 =
            ResourceHelper.GetStringResource("Reporting.TeamReporting.Scripts.V1_0_0_0.sql", null);
    }
}
