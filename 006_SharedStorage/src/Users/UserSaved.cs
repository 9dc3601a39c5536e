/*
 * A change notice sent to the UserSaved observer. The before state is null on create and the after
 * state is null on delete; UserId comes from whichever state exists.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.PlatformServices;

namespace Shared.Storage.Users
{
	public class UserSaved
	{
		public int UserId => UserBeforeSave?.UserId ?? UserAfterSave.UserId;
		public ServerUser? UserBeforeSave { get; }
		public ServerUser UserAfterSave { get; }

		public UserSaved(ServerUser? userBeforeSave, ServerUser? userAfterSave)
		{
			if (userBeforeSave == null && userAfterSave == null)
			{
				throw new ArgumentNullException(nameof(userAfterSave));
			}
			UserBeforeSave = userBeforeSave;
			UserAfterSave = userAfterSave;
		}
	}
}
