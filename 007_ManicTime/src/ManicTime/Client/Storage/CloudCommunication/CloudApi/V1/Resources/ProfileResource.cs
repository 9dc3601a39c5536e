/*
 * Profile returned by the cloud API: a server URL, a license string and further links.
 */
namespace ManicTime.Client.Storage.CloudCommunication.CloudApi.V1.Resources
{
    public class ProfileResource
    {
        public string ServerUrl { get; set; }

        public string License { get; set; }

        public Link[] Links { get; set; }
    }
}
