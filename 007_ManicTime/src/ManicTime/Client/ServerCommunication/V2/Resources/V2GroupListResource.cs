/*
 * Names a group list and refers to its member groups by an array of group id strings.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2GroupListResource
  {
    public string GroupListId { get; set; }
    public string DisplayKey { get; set; }
    public string Color { get; set; }
    public string[] GroupIds { get; set; }
  }
}
