/*
 * Writes console messages of three kinds (info, error and progress) as one JSON line each to
 * standard output. Callers build a nested entry and pass it to MigratorConsoleWriter.Write, which
 * serializes it under a shared lock.
 */
using System;
using Newtonsoft.Json;

namespace ManicTime.Client.Win.Migrator.Infrastructure.ConsoleWriting
{
    public class ConsoleEntry
    {
        /// <summary>
        /// Being private, this constructor lets only the nested Info, Error and Progress classes
        /// derive, so entries are limited to those three kinds.
        /// </summary>
        private ConsoleEntry()
        {
        }

        public class Info : ConsoleEntry
        {
            public string Message { get; }

            public Info(string message)
            {
                Message = message;
            }
        }

        public class Error : ConsoleEntry
        {
            public string Message { get; }

            public Error(string message)
            {
                Message = message;
            }
        }

        public class Progress : ConsoleEntry
        {
            public int Value { get; }

            public Progress(int value)
            {
                Value = value;
            }
        }
    }

    public static class MigratorConsoleWriter
    {
        private static readonly object SyncObject = new object();

        public static void Write(ConsoleEntry entry)
        {
            // The shared lock stops lines written by concurrent callers from interleaving.
            lock (SyncObject)
            {
                Console.WriteLine(JsonConvert.SerializeObject(entry));
            }
        }
    }
}
