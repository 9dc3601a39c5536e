/*
 * Finds the Href for a relation name in a V3 link array. A null array or no match gives null, and
 * two links with the same rel make SingleOrDefault throw.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public static class LinkExtensions
  {
    public static string Url(this Link[] links, string rel)
    {
      if (links == null) return null;
      return links.SingleOrDefault(l => l.Rel == rel)?.Href;
    }
  }
}
