/*
 * Holds one day's aggregated active-time figures for a report. These cover average start and end,
 * active and away totals, away count, merged intervals as TimeSpans, and the ids of the users
 * active that day.
 */
using System;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class GetActiveTimeDay
    {
        public Date Day { get; }
        public TimeSpan ActiveAverageStartTime { get; }
        public TimeSpan ActiveAverageEndTime { get; }
        public TimeSpan ActiveTotalTime { get; }
        public TimeSpan AwayTotalTime { get; }
        public Int32 AwayCount { get; }
        public Interval<TimeSpan>[] ActiveTimeIntervals { get; }
        public Int32[] ActiveUserIds { get; }
        public Int32 NoOfActiveUsers { get; }

        public GetActiveTimeDay(
            Date day, 
            TimeSpan activeAverageStartTime, 
            TimeSpan activeAverageEndTime, 
            TimeSpan activeTotalTime, 
            TimeSpan awayTotalTime, 
            Int32 awayCount, 
            Interval<TimeSpan>[] activeTimeIntervals, 
            Int32[] activeUserIds
        )
        {
            Day = day;
            ActiveAverageStartTime = activeAverageStartTime;
            ActiveAverageEndTime = activeAverageEndTime;
            ActiveTotalTime = activeTotalTime;
            AwayTotalTime = awayTotalTime;
            AwayCount = awayCount;
            ActiveTimeIntervals = activeTimeIntervals;
            ActiveUserIds = activeUserIds;
            // Derived from the array length, so activeUserIds must not be null. The array is kept
            // by reference, not copied.
            NoOfActiveUsers = activeUserIds.Length;
        }
    }
}
