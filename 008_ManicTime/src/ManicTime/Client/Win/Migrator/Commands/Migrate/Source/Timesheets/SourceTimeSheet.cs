/*
 * Mutable saved timesheet definition. It groups the date range, column, timeline selection and
 * rounding settings objects with a total type, filter text, time format flag, name and name
 * translation key.
 */
using Finkit.ManicTime.Shared.TimeSheet;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public class SourceTimeSheet
    {
        public SourceDateRangeViewSave DateRangeViewSave { get; set; }

        public TotalType TotalByViewSave { get; set; }

        public SourceColumnsViewSave ColumnsViewSave { get; set; }

        public SourceTimelineSelectViewSave TimelineSelectViewSave { get; set; }

        public SourceRoundViewSave RoundViewSave { get; set; }

        public string Filter { get; set; }

        public bool UseTimeFormat { get; set; }

        public string Name { get; set; }

        public string NameTranslationKey { get; set; }
    }
}
