using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Tests.Migrator
{
    /// <summary>
    /// The migrator started as its own process, as a user starts it, on a folder that holds an
    /// old database.
    /// </summary>
    public sealed class MigratorProcess
    {
        public int ExitCode { get; private set; }
        public string[] Output { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// The "Message" of every JSON line written.
        /// </summary>
        public string[] Messages => Output.Where(l => l.StartsWith("{")).Select(l => (string)JObject.Parse(l)["Message"]).ToArray();

        /// <summary>
        /// The bare percentages written.
        /// </summary>
        public int[] Progress => Output.Where(l => int.TryParse(l, out _)).Select(int.Parse).ToArray();

        public static MigratorProcess Run(string databaseFolder, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ManicTimeClientMigrator.dll"));
            start.ArgumentList.Add("DatabaseDirectory=" + databaseFolder);
            // Temp lies inside the database folder. The run test checks it for leftover files.
            start.ArgumentList.Add("TempDirectory=" + Path.Combine(databaseFolder, "Temp"));
            start.ArgumentList.Add("MigratorDatabasePassword=" + OldDatabase.Password);
            // Extra arguments follow the defaults.
            foreach (var argument in arguments)
                start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can fill up and stall the process.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new MigratorProcess
                {
                    ExitCode = process.ExitCode,
                    Output = output.Split('\n').Select(l => l.Trim()).Where(l => l != "").ToArray(),
                    Error = error.Result
                };
            }
        }
    }
}
