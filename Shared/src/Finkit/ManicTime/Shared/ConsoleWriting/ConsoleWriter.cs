using System;

namespace Finkit.ManicTime.Shared.ConsoleWriting
{
    /// <summary>
    /// Progress text for a person at the console: information on standard output, errors on
    /// standard error.
    /// </summary>
    public static class ConsoleWriter
    {
        private static readonly object Sync = new object();

        public static void Info(string text, ConsoleLineEnding ending = ConsoleLineEnding.NewLine)
        {
            Write(Console.Out, text, ending);
        }

        public static void Error(string text, ConsoleLineEnding ending = ConsoleLineEnding.NewLine)
        {
            Write(Console.Error, text, ending);
        }

        public static void EmptyLine()
        {
            Info(string.Empty);
        }

        private static void Write(System.IO.TextWriter writer, string text, ConsoleLineEnding ending)
        {
            // One lock for both streams, so text written from different threads does not
            // interleave.
            lock (Sync)
            {
                if (ending == ConsoleLineEnding.NewLine)
                    writer.WriteLine(text);
                else
                    writer.Write(text);
                // Flushed after every write, so text written without a line ending shows at once.
                writer.Flush();
            }
        }
    }
}
