/*
 * Finds the Href for a relation name, returning null when the array itself is null or no link
 * matches.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public static class V2LinkExtensions
  {
    public static string Url(this V2Link[] links, string rel)
    {
      if (links == null) return null;
      // SingleOrDefault throws if two links share the same rel, so relation names must be unique
      // within one array.
      return links.SingleOrDefault(l => l.Rel == rel)?.Href;
    }
  }
}
