/*
 * Describes one team save with its before and after states; either may be null but not both, and
 * TeamId prefers the before state.
 */
using System;

namespace Shared.Storage.Teams
{
	public class TeamSaved
	{
		public int TeamId => TeamBeforeSave?.TeamId ?? TeamAfterSave.TeamId;

		public Team TeamBeforeSave { get; }
		
		public Team TeamAfterSave { get; }

		public TeamSaved(Team teamBeforeSave, Team teamAfterSave)
		{
			if (teamBeforeSave == null && teamAfterSave == null)
			{
				throw new ArgumentNullException(nameof(teamAfterSave));
			}

			TeamBeforeSave = teamBeforeSave;
			TeamAfterSave = teamAfterSave;
		}
	}
}
