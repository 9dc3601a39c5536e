/*
 * Saved timesheet rounding settings, with an on/off switch, the precision, the shared
 * RoundingOption mode and a never-round-to-zero flag.
 */
using Finkit.ManicTime.Shared.TimeSheet;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceRoundViewSave
    {
        public bool EnableRounding { get; set; }
        public int RoundingPrecision { get; set; }
        public RoundingOption RoundingOption { get; set; }
        public bool NeverRoundToZero { get; set; }
    }
}
