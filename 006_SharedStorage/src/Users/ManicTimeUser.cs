/*
 * Represents a user stored by this system itself, carrying login name, display name, secrets and
 * password-reset fields. Three constructors fill different subsets, leaving the rest null, and
 * static Create helpers build users from a claims identity, an email alone, or an email with a
 * password.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public class ManicTimeUser : IUserSource
    {
        private readonly string _displayName;

        public string UserType => "ManicTime";
        public string UserKey { get; }
        public string Username { get; }
        public string DisplayName => _displayName;

        public string Password { get; }
        public string Token { get; }
        public string CookieSecret { get; }

        public string PasswordResetSecret { get; }
        public DateTime? PasswordResetDate { get; }

        public string LockSecret { get; }

        public ManicTimeUser(string username, string displayName, string lockSecret)
        {
            _displayName = displayName;
            Username = username;
            // UserKey is the username lowercased with the current culture, so "ABC" becomes "abc".
            UserKey = username.ToLower();
            LockSecret = lockSecret;
        }

        public ManicTimeUser(string username, string displayName, string password, string token,
            string cookieSecret, string lockSecret, string passwordResetSecret)
        {
            _displayName = displayName;
            Username = username;
            UserKey = username.ToLower();
            Password = password;
            Token = token;
            CookieSecret = cookieSecret;
            LockSecret = lockSecret;
            PasswordResetSecret = passwordResetSecret;
        }

        /// <summary>
        /// This form sets only the reset fields; DisplayName stays null, and so does the name
        /// returned by GetUserDetailsAsync.
        /// </summary>
        public ManicTimeUser(string username, string passwordResetSecret, DateTime passwordResetDate)
        {
            Username = username;
            UserKey = username.ToLower();
            PasswordResetSecret = passwordResetSecret;
            PasswordResetDate = passwordResetDate;
        }

        public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Timeout and token are ignored; the details come from the stored display name and the
            // task is already complete.
            return Task.FromResult(new UserDetails(_displayName));
        }

        public static ManicTimeUser Create(ClaimsIdentity identity)
        {
            if (identity == null)
                throw new ArgumentNullException(nameof(identity));

            // The NameIdentifier claim becomes the username and the Name claim the display name;
            // the lock secret is set to an empty string.
            return new ManicTimeUser(
                identity.FindFirst(c => c.Type == ClaimTypes.NameIdentifier).Value,
                identity.FindFirst(c => c.Type == ClaimTypes.Name).Value, "");
        }

        public static ManicTimeUser Create(string email)
        {
            return new ManicTimeUser(email, null, null);
        }

        public static ManicTimeUser Create(string email, string password)
        {
            return new ManicTimeUser(email, null, password, null, null, null, null);
        }
    }
}
