/*
 * Pairs a user type with a user key. Converts them to and from the "type/key" string that
 * UserDatabase uses as the stored user document key.
 */
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using System;

namespace Shared.Storage.Users
{
	public class UserTypeAndKey
	{
		public string UserType { get; }
		public string UserKey { get; }
		public UserTypeAndKey(string userType, string userKey)
		{
			if (userType == null) { throw new ArgumentNullException(nameof(userType)); }
			if (userKey == null) { throw new ArgumentNullException(nameof(userKey)); }

			UserType = userType;
			UserKey = userKey;
		}

		/// <summary>
		/// Uses SplitFirst on "/" to reverse Format. The constructor then rejects a null part.
		/// </summary>
		public static UserTypeAndKey Parse(string value)
		{
			if (value == null) { throw new ArgumentNullException(nameof(value)); }

			var result = value.SplitFirst("/");
			return new UserTypeAndKey(result.Item1, result.Item2);
		}

		public string Format()
		{
			return Format(UserType, UserKey);
		}

		/// <summary>
		/// Format("Test", "abc") gives "Test/abc".
		/// </summary>
		public static string Format(string userType, string userKey)
		{
			return $"{userType}/{userKey}";
		}
	}
}
