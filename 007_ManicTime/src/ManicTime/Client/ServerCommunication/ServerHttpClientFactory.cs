using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.HttpRequestSending;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Builds a client for a server; all clients share the retry policy, connections and caches.
    /// </summary>
    public class ServerHttpClientFactory
    {
        private readonly IServerHttpRetryPolicy _retryPolicy;
        private readonly HttpRequestSenderCache _httpRequestSenderCache;
        private readonly UrlCache _urlCache;
        private readonly ApiVersionCache _apiVersionCache;
        private readonly ServerVersionCache _serverVersionCache;
        private readonly ServerHttpHeaders _serverHttpHeaders;

        public ServerHttpClientFactory(IServerHttpRetryPolicy retryPolicy, HttpRequestSenderCache httpRequestSenderCache, UrlCache urlCache, ApiVersionCache apiVersionCache, ServerVersionCache serverVersionCache, ServerHttpHeaders serverHttpHeaders)
        {
            _retryPolicy = retryPolicy;
            _httpRequestSenderCache = httpRequestSenderCache;
            _urlCache = urlCache;
            _apiVersionCache = apiVersionCache;
            _serverVersionCache = serverVersionCache;
            _serverHttpHeaders = serverHttpHeaders;
        }

        /// <summary>
        /// Every client made here gets the same retry policy and cache instances, so what one
        /// client stores the others see.
        /// </summary>
        public ServerHttpClient CreateHttpClient(string serverUrl, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders = null)
        {
            // Each call builds a new array with the factory's default headers first and the
            // caller's after them. A null caller array adds nothing.
            return new ServerHttpClient(
                serverUrl,
                credentials,
                _serverHttpHeaders.DefaultRequestHeaders.Concat(defaultRequestHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToArray(),
                ServerHttpSettings.SerializerSettings,
                _retryPolicy,
                _httpRequestSenderCache,
                _urlCache,
                _apiVersionCache,
                _serverVersionCache);
        }
    }
}
