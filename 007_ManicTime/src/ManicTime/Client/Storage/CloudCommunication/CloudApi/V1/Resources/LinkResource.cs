/*
 * Pairs a relation name with a URL, and looks up the URL for a relation in a link array.
 */
using System.Linq;

namespace ManicTime.Client.Storage.CloudCommunication.CloudApi.V1.Resources
{
    public class Link
    {
        public string Rel { get; set; }

        public string Url { get; set; }
    }

    public static class LinkExtensions
    {
        /// <summary>
        /// Returns null when the array is null or no link matches; two links with the same Rel make
        /// SingleOrDefault throw InvalidOperationException.
        /// </summary>
        public static string Url(this Link[] links,  string rel)
        {
            return links?.SingleOrDefault(l => l.Rel == rel)?.Url;
        }
    }
}
