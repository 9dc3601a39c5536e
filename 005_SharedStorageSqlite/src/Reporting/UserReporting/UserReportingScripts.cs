using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.UserReporting
{
    public static class UserReportingScripts
    {
        /// <summary>
        /// Embedded schema script for user reporting, loaded once on first use.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.UserReporting.Scripts.V1_0_0_0.sql", null);
    }
}
