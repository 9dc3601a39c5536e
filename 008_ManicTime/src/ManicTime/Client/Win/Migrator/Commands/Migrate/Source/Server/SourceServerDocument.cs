/*
 * Holds a paused flag for the server with this ServerId.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    public class SourceServerDocument
    {
        public bool IsPaused { get; set; }
        public int ServerId { get; set; }
    }
}
