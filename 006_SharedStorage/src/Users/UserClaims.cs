/*
 * Extracts the user id, username and display name from a set of security claims into an immutable
 * value.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;

namespace Shared.Storage.Users
{
	public class UserClaims
	{
		public string UserId { get; }
		public string Username { get; }
		public string DisplayName { get; }

		public UserClaims(string username, string displayName, string userId)
		{
			Username = username;
			DisplayName = displayName;
			UserId = userId;
		}

		/// <summary>
		/// An email claim in either form fills the username, "name" fills the display name, and
		/// "sub" fills the id. Later claims overwrite earlier ones until all three are set, and
		/// then scanning stops. A missing username or id throws; a missing name leaves DisplayName
		/// null.
		/// </summary>
		public static UserClaims Create(IEnumerable<Claim> claims)
		{
			string? userId = null;
			string? username = null;
			string? displayName = null;
			foreach(var claim in claims)
			{
				if (claim.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" ||
					claim.Type == "email")
				{
					username = claim.Value;
				}
				else if (claim.Type == "name")
				{
					displayName = claim.Value;
				}
				else if (claim.Type == "sub")
				{
					userId = claim.Value;
				}

				if (username != null && displayName != null && userId != null)
				{
					break;
				}
			}

			if (username == null)
			{
				throw new InvalidOperationException("Username not found in claims.");
			}
			if (userId == null)
			{
				throw new InvalidOperationException("UserId not found in claims.");
			}
			return new UserClaims(username, displayName!, userId);
		}
	}
}
