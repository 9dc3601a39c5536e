namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    public static class CommandLineArgs
    {
        /// <summary>
        /// The ConfigPath argument; the run goes on only when it names the same executable as
        /// ExecutableUiFilePath.
        /// </summary>
        public static string ConfigPath { get; set; }
    }
}
