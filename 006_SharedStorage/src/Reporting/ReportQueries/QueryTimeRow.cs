using System;

namespace Shared.Storage.Reporting.ReportQueries
{
    /// <summary>
    /// Seconds of one common group, with the column value the times were summed by, if any.
    /// </summary>
    public class QueryTimeRow
    {
        public int CommonId { get; }
        public long TotalSeconds { get; }
        public string TimelinePublishKey { get; }
        public int? HourOfDay { get; }
        public DateTime? Date { get; }

        public QueryTimeRow(int commonId, long totalSeconds, string timelinePublishKey, int? hourOfDay, DateTime? date)
        {
            CommonId = commonId;
            TotalSeconds = totalSeconds;
            TimelinePublishKey = timelinePublishKey;
            HourOfDay = hourOfDay;
            Date = date;
        }
    }
}
