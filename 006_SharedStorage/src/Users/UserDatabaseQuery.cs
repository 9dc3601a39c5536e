/*
 * An immutable filter for UserDatabase.GetAsync: optional user ids, an optional type and key, and
 * whether deleted or live users are returned.
 */
using System.Linq;

namespace Shared.Storage.Users
{
	public class UserDatabaseQuery
	{
		public static UserDatabaseQuery AllNotMarkedAsDeleted = new UserDatabaseQuery(null, null, false);
		public static UserDatabaseQuery AllMarkedAsDeleted = new UserDatabaseQuery(null, null, true);

		public int[]? UserIds { get; }
		public UserTypeAndKey? UserTypeAndKey { get; }
		public bool MarkedAsDeleted { get; }

		private UserDatabaseQuery(int[]? userIds, UserTypeAndKey? userTypeAndKey, bool markedAsDeleted)
		{
			UserIds = userIds;
			UserTypeAndKey = userTypeAndKey;
			MarkedAsDeleted = markedAsDeleted;
		}

		/// <summary>
		/// Duplicate ids are removed. Passing null removes the id filter, while an empty array
		/// makes GetAsync return no users.
		/// </summary>
		public UserDatabaseQuery WithUserIds(params int[]? userIds)
		{
			return new UserDatabaseQuery(userIds != null ? userIds.Distinct().ToArray() : null, UserTypeAndKey, MarkedAsDeleted);
		}
		public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
		{
			return WithUserTypeAndKey(new UserTypeAndKey(userType, userKey));
		}

		public UserDatabaseQuery WithUserTypeAndKey(UserTypeAndKey userTypeAndKey)
		{
			return new UserDatabaseQuery(UserIds, userTypeAndKey, MarkedAsDeleted);
		}
	}
}
