/*
 * Holds one report group's label, its optional average start and end times, and its per-day
 * active-time rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class GetActiveTimeGroup
    {
        public String GroupId { get; }
        public String GroupName { get; }
        /// <summary>
        /// Null is allowed for both averages.
        /// </summary>
        public TimeSpan? ActiveAverageStartTime { get; }
        public TimeSpan? ActiveAverageEndTime { get; }
        public GetActiveTimeDay[] ActiveDays { get; }

        public GetActiveTimeGroup(
            String groupId,
            String groupName,
            TimeSpan? activeAverageStartTime,
            TimeSpan? activeAverageEndTime,
            IEnumerable<GetActiveTimeDay> activeDays
        )
        {
            GroupId = groupId;
            GroupName = groupName;
            ActiveAverageStartTime = activeAverageStartTime;
            ActiveAverageEndTime = activeAverageEndTime;
            // ToArray enumerates activeDays once, at construction, so later changes to the source
            // sequence do not show here.
            ActiveDays = activeDays.ToArray();
        }
    }
}
