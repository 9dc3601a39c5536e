namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    /// <summary>
    /// The "StopwatchTag" setting: the tags and notes last used with the stopwatch.
    /// </summary>
    public class SourceLastStopwatchTag
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
    }
}
