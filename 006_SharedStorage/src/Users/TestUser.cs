/*
 * A user source with fixed details, built either directly or from a comma-separated header value.
 * Its GetUserDetailsAsync returns the stored display name at once and ignores the timeout and
 * cancellation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
	public class TestUser : IUserSource
	{
		private readonly string _displayName;
		public string UserType { get; }
		public string UserKey { get; }
		public string Username { get; }

		private TestUser(string userKey, string username, string displayName, string userType)
		{
			Username = username;
			_displayName = displayName;
			UserKey = userKey;
			UserType = userType;
		}

		public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			return Task.FromResult(new UserDetails(_displayName));
		}

		public static TestUser Create(string username, string displayName)
		{
			return new TestUser(username, username, displayName, "Test");
		}

		/// <summary>
		/// Parts are trimmed and read in order as key, username, display name and type. Missing
		/// parts become null, and the type defaults to Test. Example: "k1, u1, Some Name" gives key
		/// k1, username u1, display name Some Name and type Test.
		/// </summary>
		public static TestUser? CreateFromWebRequestHeaderValue(string? headerValue)
		{
			if (String.IsNullOrEmpty(headerValue))
			{
				return null;
			}

			var parts = headerValue.Split(',').Select(v => v.Trim()).ToArray();
			return new TestUser(parts.Length >= 1 ? parts[0] : default!, parts.Length >= 2 ? parts[1] : default!, parts.Length >= 3 ? parts[2] : default!, parts.Length >= 4 ? parts[3] : "Test");
		}
	}
}
