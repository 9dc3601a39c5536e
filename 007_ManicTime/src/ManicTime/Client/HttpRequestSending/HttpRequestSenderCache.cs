using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.HttpRequestSending
{
    /// <summary>
    /// Keeps one connection handler per set of network credentials (null for none) while the
    /// program runs, so requests reuse their connections. Each sender handed out is a light client
    /// over that handler; disposing it leaves the handler to the cache.
    /// </summary>
    public class HttpRequestSenderCache : IDisposable
    {
        private static readonly object NoCredentialsKey = new object();
        private readonly ConcurrentDictionary<object, HttpMessageHandler> _handlers = new ConcurrentDictionary<object, HttpMessageHandler>();

        /// <summary>
        /// User, domain and password name the credentials, so equal credentials share a handler.
        /// </summary>
        public IHttpRequestSender Get(ICredentials credentials)
        {
            var key = credentials is NetworkCredential networkCredential
                ? Tuple.Create(networkCredential.Domain, networkCredential.UserName, networkCredential.Password)
                : credentials ?? NoCredentialsKey;
            var handler = _handlers.GetOrAdd(key, _ => new SocketsHttpHandler { Credentials = credentials });
            return new HttpRequestSender(new HttpClient(handler, false));
        }

        public void Dispose()
        {
            foreach (var handler in _handlers.Values)
                handler.Dispose();
            _handlers.Clear();
        }

        private sealed class HttpRequestSender : IHttpRequestSender
        {
            private readonly HttpClient _httpClient;

            public HttpRequestSender(HttpClient httpClient)
            {
                _httpClient = httpClient;
            }

            public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default(CancellationToken))
            {
                return _httpClient.SendAsync(request, cancellationToken);
            }

            public void Dispose()
            {
                _httpClient.Dispose();
            }
        }
    }
}
