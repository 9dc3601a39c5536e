using System;
using ManicTime.Client.Win.Migrator.Commands;

namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// Reads arguments of the form Name=Value; names are matched without regard to case.
    /// </summary>
    public static class CommandLineParser
    {
        private static readonly string[] SettingNames = { "DatabaseDirectory", "TempDirectory", "MigratorSdfDatabasePath", "MigratorDatabasePassword" };

        public static CommandLineParserResult Parse(string[] args)
        {
            var result = new CommandLineParserResult();
            foreach (var arg in args)
            {
                var separator = arg.IndexOf('=');
                // Split at the first '=', so values may contain '='. Without '=' the value is
                // empty, which the non-empty checks refuse.
                var name = separator < 0 ? arg : arg.Substring(0, separator);
                var value = separator < 0 ? "" : arg.Substring(separator + 1);

                // ConfigPath is written to a static at once, so it stays set even if a later
                // argument throws.
                var known = CommandArgumentHelper.TryParse(name, value, "ExecutableUiFilePath", v => v != "", v => result.ExecutableUiFilePath = v)
                    || CommandArgumentHelper.TryParse(name, value, "ConfigPath", v => v != "", v => CommandLineArgs.ConfigPath = v)
                    || CommandArgumentHelper.TryParse(name, value, "PauseOnExit", v => bool.TryParse(v, out _), v => result.PauseOnExit = bool.Parse(v));
                // Once one name has matched, the remaining names are not tried.
                foreach (var settingName in SettingNames)
                    known = known || CommandArgumentHelper.TryParse(name, value, settingName, v => v != "", v => result.Settings = result.Settings.Set(settingName, v));

                // Any unknown name or invalid value aborts the whole parse.
                if (!known)
                    throw new ArgumentException($"Unknown or invalid argument '{arg}'.");
            }
            return result;
        }
    }
}
