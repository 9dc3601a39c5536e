using Finkit.ManicTime.Shared;

namespace Shared.Storage.Sqlite.Reporting.CategoryReporting
{
    public static class CategoryReportingScripts
    {
        /// <summary>
        /// Embedded schema script for category reporting, loaded once on first use.
        /// </summary>
        public static readonly string V1_0_0_0 =
            ResourceHelper.GetStringResource("Reporting.CategoryReporting.Scripts.V1_0_0_0.sql", null);
    }
}
