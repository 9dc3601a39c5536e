/*
 * Holds one user's active intervals within an hour as integer start/end pairs and derives the
 * first start, last end, total active seconds and total gap seconds from them. The intervals
 * round-trip through a "start,end;start,end" string via FormatActiveTimes and ParseActiveTimes.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
	public class ActiveTime
	{
		public int UserId { get; }
		public Hour Hour { get; }

		public Interval<int>[] ActiveTimes { get; }

		/// <summary>
		/// Both ends read the first and last elements, so they assume the intervals are in order,
		/// and an empty array throws here.
		/// </summary>
		public int ActiveStartTime => ActiveTimes[0].Start;
		public int ActiveEndTime => ActiveTimes[ActiveTimes.Length - 1].End;

		public int ActiveTotalSeconds => ActiveTimes.Sum(at => at.End - at.Start);

		public int AwayTotalSeconds
		{
			get
			{
				if (this.ActiveTimes.Length == 1)
					return 0;

				// Sums the gap between each interval's end and the next one's start, e.g.
				// [0,10],[15,20],[30,40] gives (15-10)+(30-20)=15.
				return 0.Through(ActiveTimes.Length - 2).Sum(i => ActiveTimes[i + 1].Start - ActiveTimes[i].End);
			}
		}

		public ActiveTime(int userId, Hour hour, IEnumerable<Interval<int>> activeTimes)
		{
			this.UserId = userId;
			this.Hour = hour;
			ActiveTimes = activeTimes.ToArray();
		}

		public string FormatActiveTimes()
		{
			return string.Join(";", ActiveTimes.Select(at => $"{at.Start},{at.End}"));
		}

		public static Interval<int>[] ParseActiveTimes(string activeTimes)
		{
			return activeTimes.Split(';').Select(s => s.Split(',')).Select(s => Interval.Create(Convert.ToInt32(s[0]), Convert.ToInt32(s[1]))).ToArray();
		}
	}
}
