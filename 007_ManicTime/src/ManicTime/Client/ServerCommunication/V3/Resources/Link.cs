/*
 * V3 link shape with a converter that copies a V2Link's relation and URL and maps null to null.
 */
using ManicTime.Client.ServerCommunication.V2.Resources;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class Link
  {
    public string Rel { get; set; }
    public string Href { get; set; }

    public static Link CreateFromV2Link(V2Link link)
    {
      return link == null ? null : new Link
      {
        Rel = link.Rel,
        Href = link.Href
      };
    }
  }
}
