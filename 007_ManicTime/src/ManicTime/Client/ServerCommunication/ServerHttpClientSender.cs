using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.HttpRequestSending;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Sends requests to one server (or the cloud): the default headers, then the request's own;
    /// the request's credentials, else these. A request that fails to connect is sent again as long
    /// as the retry policy gives a delay. A status the request does not allow throws
    /// HttpStatusCodeException; the body is read as JSON into the response's resource.
    /// </summary>
    public class ServerHttpClientSender : IDisposable
    {
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;
        private readonly JsonSerializerSettings _serializerSettings;
        private readonly IServerHttpRetryPolicy _retryPolicy;
        private readonly HttpRequestSenderCache _httpRequestSenderCache;
        private readonly ServerVersionCache _serverVersionCache;

        public ServerHttpClientSender(IServerHttpCredentials credentials, IEnumerable<KeyValuePair<string, string>> defaultRequestHeaders, JsonSerializerSettings serializerSettings, IServerHttpRetryPolicy retryPolicy, HttpRequestSenderCache httpRequestSenderCache, ServerVersionCache serverVersionCache = null)
        {
            _credentials = credentials;
            // Copied into an array so a lazy sequence is read only once. Null gives no default
            // headers.
            _defaultRequestHeaders = (defaultRequestHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToArray();
            _serializerSettings = serializerSettings;
            _retryPolicy = retryPolicy;
            _httpRequestSenderCache = httpRequestSenderCache;
            _serverVersionCache = serverVersionCache;
        }

        public async Task<ServerHttpResponse> SendAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendMessageAsync(request, cancellationToken).ConfigureAwait(false))
            {
                // The body is never read here. The message is disposed once the status and headers
                // are taken.
                return new ServerHttpResponse(response.StatusCode, ServerHttpResponse.GetHeader(response.Headers, ServerHttpResponse.ErrorCodeHeader), response.Headers);
            }
        }

        /// <summary>
        /// An empty body gives no resource.
        /// </summary>
        public async Task<ServerHttpResponse<T>> SendAsync<T>(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendMessageAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var resource = default(T);
                var exception = (Exception)null;
                // Bodies of failure statuses are read too, unless the request limits
                // deserialization to success statuses.
                if (response.IsSuccessStatusCode || !request.DeserializeOnlyOnSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        // An empty body leaves the resource at its default, for example null for a
                        // class.
                        if (content.Length > 0)
                            resource = JsonConvert.DeserializeObject<T>(content, _serializerSettings);
                    }
                    catch (JsonException e)
                    {
                        // A malformed body does not throw. The exception goes back inside the
                        // response, with no resource.
                        exception = e;
                    }
                }
                return new ServerHttpResponse<T>(response.StatusCode, ServerHttpResponse.GetHeader(response.Headers, ServerHttpResponse.ErrorCodeHeader), response.Headers, resource, exception);
            }
        }

        private async Task<HttpResponseMessage> SendMessageAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            // The request's credentials win over the sender's. They choose both the pooled sender
            // and the Authorization header.
            var credentials = request.Credentials ?? _credentials;
            // Attempts count from 1 and have no limit here. Only a null delay from the policy
            // stops the retries.
            for (var attempt = 1; ; attempt++)
            {
                HttpResponseMessage response;
                try
                {
                    using (var sender = _httpRequestSenderCache.Get(credentials.NetworkCredentials))
                    {
                        // A new request message is built on each attempt, because one message
                        // cannot be sent twice.
                        response = await sender.SendAsync(CreateRequestMessage(request, credentials), cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (HttpRequestException e)
                {
                    // Only connection failures are retried. A response with any status is never
                    // sent again.
                    var delay = _retryPolicy.GetRetryDelay(attempt, e);
                    if (delay == null)
                        throw;
                    // Cancellation during the wait throws and ends the retries.
                    await Task.Delay(delay.Value, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // Every response updates the version cache, including one that is about to be
                // refused.
                _serverVersionCache?.Update(request.Url, response.Headers);
                if (!request.IsStatusCodeAllowed(response.StatusCode))
                {
                    response.Dispose();
                    throw new HttpStatusCodeException(response.StatusCode, ServerHttpResponse.GetHeader(response.Headers, ServerHttpResponse.ErrorCodeHeader));
                }
                return response;
            }
        }

        private HttpRequestMessage CreateRequestMessage(ServerHttpRequest request, IServerHttpCredentials credentials)
        {
            var message = new HttpRequestMessage(request.Method, request.Url) { Content = request.Content };
            foreach (var header in _defaultRequestHeaders.Concat(request.Headers))
            {
                // Remove comes before add, so a later header with the same name replaces an
                // earlier one. The request's headers override the defaults.
                message.Headers.Remove(header.Key);
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // Set last, so it overrides any Authorization header in the defaults or in the
            // request.
            message.Headers.Authorization = credentials.AuthorizationHeader;
            return message;
        }

        /// <summary>
        /// The connections belong to the sender cache, so there is nothing of this sender's own to
        /// release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
