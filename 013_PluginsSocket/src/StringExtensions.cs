using System;

namespace Plugins.Socket
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether a process name (without ".exe") is Chrome's.
        /// </summary>
        public static bool IsChrome(this string processName)
        {
            return string.Equals(processName, "chrome", StringComparison.OrdinalIgnoreCase);
        }
    }
}
