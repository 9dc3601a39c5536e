/*
 * Body for posting a batch of changes together with their schema and the expected environment id
 * and last change id strings.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3ChangesPostRequestResource
  {
    public V3TimelineSchemaResource Schema { get; set; }
    public string ExpectedEnvironmentId { get; set; }
    public string ExpectedLastChangeId { get; set; }
    public V3ChangeResource[] Changes { get; set; }
  }
}
