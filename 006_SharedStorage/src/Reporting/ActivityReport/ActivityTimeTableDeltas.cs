using System;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Rows of the activity-by-hour table (one per activity and hour it touches) to delete and to
    /// insert; deletions run first.
    /// </summary>
    public class ActivityTimeTableDeltas
    {
        public Row[] Inserts { get; }
        public Row[] Deletions { get; }

        public ActivityTimeTableDeltas(Row[] inserts, Row[] deletions)
        {
            Inserts = inserts;
            Deletions = deletions;
        }

        public class Row
        {
            public DateTime Hour { get; }
            public int ActivityId { get; }

            public Row(DateTime hour, int activityId)
            {
                Hour = hour;
                ActivityId = activityId;
            }
        }
    }
}
