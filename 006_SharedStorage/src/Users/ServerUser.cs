/*
 * Immutable record of a stored user account: credentials, lock and password-reset state, mail
 * error and storage timestamp. Every state change (rename, lock, unlock, password reset, mail
 * error, delete) returns a new instance that copies all fields except the ones it changes, so
 * callers must save the returned object through UserDatabase.SaveAsync. CreateNew builds an
 * unsaved user whose null Timestamp makes SaveAsync create it rather than update it. UserDatabase
 * later fills UserId, type, key, update time and Timestamp from the stored document metadata.
 */
using Finkit.ManicTime.Shared.AsyncHelpers;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Threading;

namespace Shared.Storage.Users
{
	public class ServerUser
	{
		public int UserId { get; }
		public string UserType { get; }
		public string UserKey { get; }
		public string Username { get; }
		public string Name { get; }
		public bool Deleted { get; }
		public string LockSecret { get; }
		public string PasswordResetSecret { get; }
		public DateTime? PasswordResetDate { get; }
		public string Password { get; }
		public string Token { get; }
		public string CookieSecret { get; }
		public DateTime UpdatedUtcTime { get; }
		public RandomSequence Timestamp { get; }
		public int? ActiveStatus { get; }
		public string MailError { get; }

		/// <summary>
		/// UserDatabase excludes this property from serialization, so it is not stored. When Name
		/// is null or empty, it falls back to the username without its domain part.
		/// </summary>
		public string DisplayName
		{
			get
			{
				if (!String.IsNullOrEmpty(Name))
				{
					return Name;
				}

				return RemoveDomain(Username);
			}
		}

		public ServerUser(int userId, string userType, string userKey, string username, string name, bool deleted, string password, string token, string cookieSecret, string lockSecret, string passwordResetSecret, DateTime? passwordResetDate, int? activeStatus, string mailError, DateTime updatedUtcTime, RandomSequence timestamp)
		{
			UserId = userId;
			UserType = userType;
			UserKey = userKey;
			Username = username;
			Name = name;
			Deleted = deleted;
			Password = password;
			LockSecret = lockSecret;
			UpdatedUtcTime = updatedUtcTime;
			Timestamp = timestamp;
			Token = token;
			CookieSecret = cookieSecret;
			PasswordResetSecret = passwordResetSecret;
			PasswordResetDate = passwordResetDate;
			ActiveStatus = activeStatus;
			MailError = mailError;
		}

		/// <summary>
		/// A UserId of 0 and a null Timestamp mark the user as new. UserDatabase.SaveAsync then
		/// creates it, and the id applied from the stored document metadata replaces the 0.
		/// </summary>
		public static ServerUser CreateNew(string userType, string userKey, string username, string name, string? password = null, string? token = null, string? cookieSecret = null, string? lockSecret = null, int? activeStatus = null, string? mailError = null)
		{
			return new ServerUser(0, userType, userKey, username, name, false, password, token, cookieSecret, lockSecret, null, null, activeStatus, mailError, DateTime.UtcNow, null);
		}

		/// <summary>
		/// Only this method and Delete set UpdatedUtcTime to now; every other transition keeps the
		/// existing value.
		/// </summary>
		public ServerUser Update(string username, string name)
		{
			return new ServerUser(UserId, UserType, UserKey, username, name, Deleted, Password, Token, CookieSecret , LockSecret, PasswordResetSecret, PasswordResetDate, ActiveStatus, MailError, DateTime.UtcNow, Timestamp);
		}

		/// <summary>
		/// Sets new credentials, clears LockSecret and MailError, and makes the status Active. Any
		/// pending password reset secret and date are left in place.
		/// </summary>
		public ServerUser Unlock(string? password, string? token, string? cookieSecret)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, password, token, cookieSecret, null, PasswordResetSecret, PasswordResetDate, (int)UserStatus.Active, null, UpdatedUtcTime, Timestamp);
		}
		/// <summary>
		/// Stores the lock secret, sets the status to PendingDeletion and clears MailError. The
		/// credentials stay unchanged.
		/// </summary>
		public ServerUser Lock(string lockSecret)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, Password, Token, CookieSecret, lockSecret, PasswordResetSecret, PasswordResetDate, (int) UserStatus.PendingDeletion, null, UpdatedUtcTime, Timestamp);
		}
		public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, Password, Token, CookieSecret, LockSecret, passwordResetSecret, passwordResetDate, ActiveStatus, MailError, UpdatedUtcTime, Timestamp);
		}
		public ServerUser RemoveResetPassword()
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, Password, Token, CookieSecret, LockSecret, null, null, ActiveStatus, MailError, UpdatedUtcTime, Timestamp);
		}
		/// <summary>
		/// Replaces the credentials and clears the reset secret and date, but keeps any LockSecret
		/// and status. ResetPasswordHard also clears the lock and sets the status to Active.
		/// </summary>
		public ServerUser ResetPassword(string? password, string? token, string? cookieSecret)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, password, token, cookieSecret, LockSecret, null, null, ActiveStatus, MailError, UpdatedUtcTime, Timestamp);
		}
		public ServerUser ResetPasswordHard(string? password, string? token, string? cookieSecret)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, password, token, cookieSecret, null, null, null, (int) UserStatus.Active, MailError, UpdatedUtcTime, Timestamp);
		}
		public ServerUser SetMailError(string? mailError)
		{
			return new ServerUser(UserId, UserType, UserKey, Username, Name, Deleted, Password, Token, CookieSecret, LockSecret, PasswordResetSecret, PasswordResetDate, ActiveStatus, mailError, UpdatedUtcTime, Timestamp);
		}

		/// <summary>
		/// Returns the second part of SplitFirst's split on a backslash when that part is
		/// non-empty; otherwise returns the first part.
		/// </summary>
		private string RemoveDomain(string username)
		{
			var parsed = username.SplitFirst(@"\");

			if (parsed.Item2 != "")
			{
				return parsed.Item2;
			}

			return parsed.Item1;
		}

		/// <summary>
		/// The key is replaced with a new GUID, so queries by the old type and key no longer match
		/// this record. An already deleted user is returned unchanged, so repeated calls do not
		/// create another key.
		/// </summary>
		public ServerUser Delete()
		{
			if (!Deleted)
			{
				return new ServerUser(UserId, UserType, Guid.NewGuid().ToString(), Username, Name, true, Password, Token, CookieSecret, LockSecret, PasswordResetSecret, PasswordResetDate, ActiveStatus, MailError, DateTime.UtcNow, Timestamp);
			}

			return this;
		}
	}
}
