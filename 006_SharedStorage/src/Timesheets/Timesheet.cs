/*
 * A mutable record of one timesheet's identity, date range, grouping, rounding and display
 * settings.
 */
namespace Shared.Storage.Timesheets
{
    public class Timesheet
    {
        public int TimesheetId { get; set; }
        public int OwnerId { get; set; }
        /// <summary>
        /// TimesheetDatabase keeps TimesheetId, OwnerId and Timestamp out of the serialized body
        /// and restores them from document metadata.
        /// </summary>
        public RandomSequence Timestamp { get; set; }

        public string From { get; set; }
        public string To { get; set; }
        public string Name { get; set; }
        public string NameTranslationKey { get; set; }
        public int UserType { get; set; }
        public int DataFrom { get; set; }
        public string DataFromIds { get; set; }

        public string SourceName { get; set; }
        public int TotalBy { get; set; }
        public string GroupBy { get; set; }
        public bool IncludeNotes { get; set; }
        public bool EnableRounding { get; set; }
        public bool NeverRoundToZero { get; set; }
        public int RoundAccuracy { get; set; }

        public int RoundType { get; set; }
        public string Filter { get; set; }
        public bool OnlyBillable { get; set; }
        public int DateRangeType { get; set; }
        public bool HideZeroResultColumns { get; set; }
        public bool UseDecimalFormat { get; set; }
    }
}
