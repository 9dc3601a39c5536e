namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    /// <summary>
    /// The "LastActiveTagController" setting: the name of the controller that set the last tag.
    /// </summary>
    public class SourceLastActiveTagController
    {
        public string Name { get; set; }
    }
}
