/*
 * Pairs an optional team ID with that team's members.
 */
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries.Queries
{
	public class CommonReportTeamQuery
	{
		public int? TeamId { get; }
		public TeamMember[] TeamMembers{ get; }

		public CommonReportTeamQuery(int? teamId, TeamMember[] teamMembers)
		{
			TeamId = teamId;
			TeamMembers = teamMembers;
		}
	}
}
