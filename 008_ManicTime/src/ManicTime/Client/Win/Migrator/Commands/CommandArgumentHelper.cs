/*
 * Matches a command-line switch to an expected key and, when its value passes a check, hands that
 * value to a setter.
 */
using System;

namespace ManicTime.Client.Win.Migrator.Commands
{
    public static class CommandArgumentHelper
    {
        /// <summary>
        /// The single delegate both validates and stores: it runs as the check, and a no-op setter
        /// follows it.
        /// </summary>
        public static bool TryParse(string arg, string value, string key, Func<string, bool> set)
        {
            return TryParse(arg, value, key, set, str => { });
        }

        public static bool TryParse(string arg, string value, string key, Func<string, bool> isValid, Action<string> set)
        {
            if (!arg.Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!isValid(value))
            {
                return false;
            }
            set(value);
            return true;
        }
    }
}
