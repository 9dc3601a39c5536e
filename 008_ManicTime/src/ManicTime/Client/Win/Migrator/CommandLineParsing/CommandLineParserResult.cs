using Finkit.ManicTime.Shared;

namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// What the command line gives the run.
    /// </summary>
    public class CommandLineParserResult
    {
        public string ExecutableUiFilePath { get; set; }

        public bool PauseOnExit { get; set; }

        /// <summary>
        /// The settings given on the command line (DatabaseDirectory, TempDirectory,
        /// MigratorSdfDatabasePath, MigratorDatabasePassword, ...).
        /// </summary>
        public DynamicSettings Settings { get; set; } = new DynamicSettings();
    }
}
