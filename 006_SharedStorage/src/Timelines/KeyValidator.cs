/*
 * Accepts only non-empty keys of at most 50 characters made of lowercase letters, digits and
 * hyphens.
 */
using System.Text.RegularExpressions;

namespace Shared.Storage.Timelines
{
    public static class KeyValidator
    {
        public static bool IsValid(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            const int keyMaxLength = 50;
            if (key.Length > keyMaxLength)
            {
                return false;
            }

            return Regex.IsMatch(key, "^[a-z0-9-]+$");
        }
    }
}
