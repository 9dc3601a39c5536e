/*
 * One hypermedia link: a relation name and the URL it points to.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2Link
  {
    public string Rel { get; set; }
    public string Href { get; set; }
  }
}
