/*
 * Mutable settings holding only the server id for a server tag source.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
    public class SourceServerTagSourceSettings
    {
        public int ServerId { get; set; }
    }
}
