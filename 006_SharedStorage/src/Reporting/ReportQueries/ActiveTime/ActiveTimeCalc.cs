/*
 * Computes active time as computer usage joined with active-tag intervals, minus periods tagged
 * inactive that no active tag covers. A null input array counts as no intervals.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Intervals;

namespace Shared.Storage.Reporting.ReportQueries.ActiveTime
{
	public static class ActiveTimeCalc
	{
		public static Interval<DateTime>[] Calculate(Interval<DateTime>[] computerUsageIntervals, Interval<DateTime>[] activeTagsIntervals, Interval<DateTime>[] inactiveTagsIntervals)
		{
			var nullDateTimeIntervals = Enumerable.Empty<Interval<DateTime>>();
			var joinedComputerUsageIntervals = computerUsageIntervals?.JoinIntervals() ?? nullDateTimeIntervals;
			var joinedActiveTagsIntervals = activeTagsIntervals?.JoinIntervals() ?? nullDateTimeIntervals;
			var joinedInactiveTagsIntervals = inactiveTagsIntervals?.JoinIntervals() ?? nullDateTimeIntervals;
			// Removes any overlap with active tags from the inactive periods, so an active tag
			// wins where both tags apply.
			var inactiveWithoutActiveTagsIntervals = joinedInactiveTagsIntervals.SubtractIntervals(joinedActiveTagsIntervals);
			// Example: usage 9:00-10:00, active tag 10:00-11:00, inactive tag 9:30-10:30 leave
			// inactive 9:30-10:00, so the result is 9:00-9:30 and 10:00-11:00.
			var result = new[] { joinedComputerUsageIntervals, joinedActiveTagsIntervals }
				.SelectMany(x => x)
				.JoinIntervals()
				.SubtractIntervals(inactiveWithoutActiveTagsIntervals)
				.ToArray();
			return result;
		}
	}
}
