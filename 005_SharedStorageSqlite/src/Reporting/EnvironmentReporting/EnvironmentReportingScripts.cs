using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.EnvironmentReporting
{
    public static class EnvironmentReportingScripts
    {
        /// <summary>
        /// Embedded schema script for environment reporting, loaded once on first use.
        /// </summary>
        public static readonly string V1_0_0_0 =
            ResourceHelper.GetStringResource("Reporting.EnvironmentReporting.Scripts.V1_0_0_0.sql", null);
    }
}
