/*
 * Summarises one user's activity for a single logical day from hourly ActiveTime records. Each
 * record's hour is shifted back by shiftDayStart hours to find its day. Its active spans are then
 * turned into seconds from that day's midnight and joined. The gaps between the joined intervals
 * count as away time. The result is null when the records hold no active spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
    public class DayActivity
    {
        public Date Date { get; private set; }
        public int StartTime { get; private set; }
        public int EndTime { get; private set; }
        public int TotalActiveTime { get; private set; }
        public int TotalAwayTime { get; private set; }
        public int AwayCount { get; private set; }
        public Interval<int>[] ActiveIntervals { get; private set; }
        public int UserId { get; set; }

        private DayActivity(Date date, int startTime, int endTime, int totalActiveTime, int totalAwayTime, int awayCount, 
            Interval<int>[] activeIntervals, int userId)
        {
            Date = date;
            StartTime = startTime;
            EndTime = endTime;
            TotalActiveTime = totalActiveTime;
            TotalAwayTime = totalAwayTime;
            AwayCount = awayCount;
            ActiveIntervals = activeIntervals;
            UserId = userId;
        }

        public static DayActivity CreateValidOrDefault(IEnumerable<ActiveTime> activeTimes, int shiftDayStart, int userId)
        {
            // Subtracting shiftDayStart moves early-morning hours into the previous day. With
            // shiftDayStart 4, 02:00 on the 11th becomes 22:00 on the 10th.
            Tuple<Hour, ActiveTime>[] items = activeTimes
                .Select(at => Tuple.Create(at.Hour - shiftDayStart, at))
                .ToArray();
            // Single throws if the records fall on more than one shifted date, or if there are
            // none. Empty input therefore throws before the null return below is reached.
            Date day = items.Select(at => at.Item1.Date).Distinct().Single();

            Interval<int>[] activeIntervals = items
                .SelectMany(at => 
                    at.Item2.ActiveTimes
                        .Select(t => 
                            Interval.Create((at.Item1.HourOfDay + shiftDayStart) * 3600 + t.Start, (at.Item1.HourOfDay + shiftDayStart) * 3600 + t.End)))
                .JoinIntervals()
                .ToArray();
            if (!activeIntervals.Any())
            {
                return null;
            }
            
            // First and Last are taken as the day's start and end. This relies on JoinIntervals
            // returning the intervals in order.
            int startTime = activeIntervals.First().Start;
            int endTime = activeIntervals.Last().End;
            int totalActiveTime = activeIntervals
                .Sum(at => at.End - at.Start);

            // Each gap runs from the previous interval's end to the current one's start. Intervals
            // [3600, 5400] and [6000, 7200] give one 600-second away gap, so awayCount is 1.
            Interval<int>[] awayTimes = activeIntervals
                .SelectWithPrevious((p, c) => Interval.Create(p.End, c.Start))
                .ToArray();
            int totalAwayTime = awayTimes.Sum(x => x.End - x.Start);
            int awayCount = awayTimes.Length;
            
            return new DayActivity(day, startTime, endTime, totalActiveTime, totalAwayTime, awayCount, activeIntervals, 
                userId);
        }
    }
}
