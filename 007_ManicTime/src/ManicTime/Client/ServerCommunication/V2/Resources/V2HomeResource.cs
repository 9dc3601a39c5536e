/*
 * Root document of the V2 API; its links are looked up by relation name with the Url extension.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2HomeResource
  {
    public V2Link[] Links { get; set; }
  }
}
