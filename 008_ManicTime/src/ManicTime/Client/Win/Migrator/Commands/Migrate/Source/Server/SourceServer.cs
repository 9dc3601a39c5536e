/*
 * Server connection record with the URL, credentials, a tag sync flag and the tag approval type.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    public class SourceServer
    {
        public int ServerId { get; set; }
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool SyncTagsFromServer { get; set; }
        public ApproveServerTagsType ApproveServerTagsType { get; set; }
    }
}
