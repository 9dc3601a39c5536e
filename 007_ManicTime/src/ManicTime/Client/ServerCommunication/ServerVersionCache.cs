using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Headers;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The version and environment id each server last sent, kept by server (scheme, host and
    /// port), so that an answer without them still tells them.
    /// </summary>
    public class ServerVersionCache
    {
        private static readonly string[] HeaderNames = { ServerHttpResponse.ServerVersionHeader, ServerHttpResponse.ServerEnvironmentIdHeader };
        private readonly ConcurrentDictionary<(string Server, string Header), string> _values = new ConcurrentDictionary<(string, string), string>();

        /// <summary>
        /// Keeps the values the response headers hold and adds the kept ones they lack.
        /// </summary>
        public void Update(string url, HttpHeaders headers)
        {
            var server = new Uri(url).GetLeftPart(UriPartial.Authority);
            foreach (var name in HeaderNames)
            {
                if (headers.TryGetValues(name, out var values))
                    _values[(server, name)] = values.First();
                else if (_values.TryGetValue((server, name), out var value))
                    headers.TryAddWithoutValidation(name, value);
            }
        }
    }
}
