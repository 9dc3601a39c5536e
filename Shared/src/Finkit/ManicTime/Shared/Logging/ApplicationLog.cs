using System;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>
    /// The program's log; lines go to standard error so they stay apart from what a program prints.
    /// </summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Write("INFO", message);
        }

        public static void WriteInfo(string format, params object[] args)
        {
            // Throws FormatException when the placeholders don't match args.
            Write("INFO", string.Format(format, args));
        }

        public static void WriteWarning(string message)
        {
            Write("WARN", message);
        }

        public static void WriteError(Exception exception)
        {
            // ToString includes the stack trace and any inner exceptions.
            Write("ERROR", exception.ToString());
        }

        public static void WriteError(string message)
        {
            Write("ERROR", message);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        private static void Write(string level, string message)
        {
            // A UTC timestamp to the millisecond, then the level, then the message.
            Console.Error.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }
}
