/*
 * Describes the input to a common report query: the timelines to report on, an optional per-team
 * grouping of timelines, and the day-start and week-start settings. A single group type is kept
 * and any other count is dropped. The timeline, team and user classes are plain property bags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportQuery
	{
		public ReportGroupType? GroupType { get; }
		public CommonReportTimeline[] Timelines { get; }
		public IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> TimelinesByTeam { get; }
		public int ShiftDayStart { get; }
		public DayOfWeek FirstDayOfWeek { get; }

		/// <summary>
		/// Timelines is required, while group types and the team map may be null.
		/// </summary>
		public CommonReportQuery(ReportGroupType[] groupTypes,
			CommonReportTimeline[] timelines,
			IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]> timelinesByTeam,
			int shiftDayStart,
			DayOfWeek firstDayOfWeek)
		{
			if (timelines == null)
				throw new ArgumentNullException(nameof(timelines));

			// GroupType is set only for exactly one group type. A null, empty or multi-item array
			// leaves it null.
			GroupType = groupTypes?.Length == 1 ? (ReportGroupType?)groupTypes[0] : null;
			Timelines = timelines;
			TimelinesByTeam = timelinesByTeam;
			ShiftDayStart = shiftDayStart;
			FirstDayOfWeek = firstDayOfWeek;
		}

		/// <summary>
		/// Returns publish keys in timeline order, including any nulls and duplicates.
		/// </summary>
		public string[] GetTimelinePublishKeys()
			=> Timelines.Select(t => t.TimelinePublishKey).ToArray();
	}

	public class CommonReportTeam
	{
		public int TeamId { get; set; }
		public string Name { get; set; }
		public Teams.TeamMember[] Members { get; set; }
	}

	public class CommonReportTimeline
	{
		public string TimelineKey { get; set; }
		public string TimelinePublishKey { get; set; }
		public string DeviceName { get; set; }
		public string SchemaName { get; set; }
		public CommonReportUser Owner { get; set; }
		public string EnvironmentId { get; set; }
	}

	public class CommonReportUser
	{
		public int UserId { get; set; }
		public string DisplayName { get; set; }
		public string Username { get; set; }
	}
}
