/*
 * Drops members that have a device name when the same user also has an entry with none; entries
 * without a device name always stay.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;

namespace Shared.Storage.Teams
{
	public static class TeamMemberExtensions
	{
		public static IEnumerable<TeamMember> RemoveRedundantTeamMembers(this IEnumerable<TeamMember> teamMembers)
		{
			// Materialized once because the members are enumerated twice.
			TeamMember[] teamMembersArray = teamMembers.ToArray();

			var membersWithAllSourceNames = teamMembersArray
				.Where(tm => tm.DeviceName == null)
				.Select(tm => tm.UserId)
				.ToHashSet();

			return teamMembersArray
				.Where(tm => tm.DeviceName == null || ! membersWithAllSourceNames.Contains(tm.UserId));
		}
	}
}
