/*
 * V3 root document: a list of links resolved by relation name.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class HomeResource
  {
    public Link[] Links { get; set; }
  }
}
