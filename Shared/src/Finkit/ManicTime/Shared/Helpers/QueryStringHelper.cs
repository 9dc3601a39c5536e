using System.Net;

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// Escapes a value for a query string or a form body (a space becomes "+").
        /// </summary>
        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }
    }
}
