namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    /// <summary>
    /// The last pomodoro setting: tags and notes for work periods and for breaks.
    /// </summary>
    public class SourceLastPomodoroTag
    {
        public string[] WorkTags { get; set; }
        public string WorkNotes { get; set; }
        public string[] BreakTags { get; set; }
        public string BreakNotes { get; set; }
    }
}
