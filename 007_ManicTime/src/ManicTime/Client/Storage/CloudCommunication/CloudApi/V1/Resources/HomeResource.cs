/*
 * Entry resource whose links lead to other resources, including the profile.
 */
namespace ManicTime.Client.Storage.CloudCommunication.CloudApi.V1.Resources
{
    public class HomeResource
    {
        public Link[] Links { get; set; }
    }
}
