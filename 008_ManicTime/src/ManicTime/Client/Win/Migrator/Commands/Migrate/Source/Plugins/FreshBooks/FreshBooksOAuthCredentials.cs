/*
 * Plain holder for FreshBooks credentials, with an IsEncrypted flag that records whether the
 * stored values are encrypted.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    public class FreshBooksOAuthCredentials
    {
        public string Account { get; set; }
        public string AuthenticationCode { get; set; }
        public string AuthenticationSecret { get; set; }
        public bool IsEncrypted { get; set; }
    }
}
