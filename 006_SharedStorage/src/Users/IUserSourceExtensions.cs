/*
 * Checks, case-insensitively, that a user source's Username looks like an email; null or empty
 * fails.
 */
using System.Text.RegularExpressions;

namespace Shared.Storage.Users
{
    public static class IUserSourceExtensions
    {
        public static bool ValidateEmail(this IUserSource userSource)
        {
            if (string.IsNullOrEmpty(userSource.Username))
                return false;
            // No top-level domain is required, so "a@b" matches.
            var regex = new Regex(@"^[a-z0-9!#$%&'*+/=?^_`{|}~.-]+@[a-z0-9-]+(\.[a-z0-9-]+)*$", RegexOptions.IgnoreCase);
            return regex.IsMatch(userSource.Username);
        }
    }
}
