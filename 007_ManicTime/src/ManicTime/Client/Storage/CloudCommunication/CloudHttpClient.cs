/*
 * Builds clients for the cloud API and exposes the profile lookup. The factory keeps one retry
 * policy and one sender cache. It passes them to each CloudHttpClient it creates, together with
 * the fixed host, the shared serializer settings and the per-call credentials and headers. Each
 * client owns one ServerHttpClientSender, shares it with a CloudApiV1 aimed at the host's v1 path,
 * and disposes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.HttpRequestSending;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.CloudCommunication.CloudApi.V1;
using Newtonsoft.Json;

namespace ManicTime.Client.Storage.CloudCommunication
{
    public class CloudHttpClient : IDisposable
    {
        private readonly ServerHttpClientSender _sender;
        private readonly CloudApiV1 _cloudApiV1;

        public CloudHttpClient(
            string cloudApiUrl,
            IServerHttpCredentials credentials,
            IEnumerable<KeyValuePair<string, string>> defaultRequestHeaders,
            JsonSerializerSettings serializerSettings,
            IServerHttpRetryPolicy retryPolicy,
            HttpRequestSenderCache httpRequestSenderCache)
        {
            _sender = new ServerHttpClientSender(credentials, defaultRequestHeaders, serializerSettings, retryPolicy, httpRequestSenderCache);
            // The result depends on the base path: a host-only base with path / gives /v1, a base
            // path /a/b gives /a/v1, and /a/b/ gives /a/b/v1.
            _cloudApiV1 = new CloudApiV1(_sender, new Uri(new Uri(cloudApiUrl), "v1").AbsoluteUri);
        }

        public System.Threading.Tasks.Task<ServerHttpResponse<CloudApi.V1.Resources.ProfileResource>> GetCloudProfileAsync(System.Threading.CancellationToken cancellationToken)
        {
            return _cloudApiV1.GetProfileAsync(cancellationToken);
        }

        public void Dispose()
        {
            // The CloudApiV1 uses this same sender, so any profile call made after this goes
            // through a disposed sender.
            _sender.Dispose();
        }
    }

    public class CloudHttpClientFactory
    {
        /// <summary>
        /// Every client from this factory targets this host; CloudHttpClient adds the v1 segment.
        /// </summary>
        private const string CloudHostUrl = "https://api.dev.timetracking.example";

        private readonly IServerHttpRetryPolicy _serverHttpRetryPolicy;
        private readonly HttpRequestSenderCache _httpRequestSenderCache;

        public CloudHttpClientFactory(
            IServerHttpRetryPolicy serverHttpRetryPolicy,
            HttpRequestSenderCache httpRequestSenderCache)
        {
            _serverHttpRetryPolicy = serverHttpRetryPolicy;
            _httpRequestSenderCache = httpRequestSenderCache;
        }

        public CloudHttpClient CreateHttpClient(
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders = null)
        {
            return new CloudHttpClient(
                CloudHostUrl,
                credentials,
                (defaultRequestHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>()).ToArray(),
                ServerHttpSettings.SerializerSettings,
                _serverHttpRetryPolicy,
                _httpRequestSenderCache);
        }
    }
}
