using System;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// One log line as the application log writes it: UTC time, level, the source when there is
    /// one, the entry's name and its text.
    /// </summary>
    public static class ApplicationLogLineFormatter
    {
        public static string FormatLine(LogEntryType level, string source, string name, string text)
        {
            var prefix = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant()}";
            return source == null ? $"{prefix} {name} {text}" : $"{prefix} [{source}] {name} {text}";
        }
    }
}
