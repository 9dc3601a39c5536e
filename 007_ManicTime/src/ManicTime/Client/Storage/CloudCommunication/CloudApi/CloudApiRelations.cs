/*
 * Relation names compared against Link.Rel when picking URLs from cloud API links.
 */
namespace ManicTime.Client.Storage.CloudCommunication.CloudApi
{
    public static class CloudApiRelations
    {
        public const string Self = "self";
        public const string Login = "login";
        public const string Profile = "profile";
    }
}
