/*
 * Calls version 1 of the cloud API by following links: it fetches the home resource at the
 * configured URL, then follows the link whose relation is profile to load the profile. Every
 * request goes through the shared ServerHttpClientSender and carries an Accept header that asks
 * for JSON. Failures at the home step come back inside the profile-typed response instead of being
 * thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Storage.CloudCommunication.CloudApi.V1.Resources;
using ManicTime.Client.ServerCommunication;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http;

namespace ManicTime.Client.Storage.CloudCommunication.CloudApi.V1
{
    public class CloudApiV1
    {
        private static readonly string ApiContentType = "application/json";
        private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

        private readonly ServerHttpClientSender _sender;
        private readonly string _serverUrl;

        public CloudApiV1(ServerHttpClientSender sender, string serverUrl)
        {
            _sender = sender;
            // Only the URL is null-checked; a null sender would fail later, on the first request.
            _serverUrl = serverUrl ?? throw new ArgumentNullException(nameof(serverUrl));
        }

        public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            return _sender.SendAsync<HomeResource>(CreateApiRequest(HttpMethod.Get, _serverUrl), cancellationToken);
        }

        /// <summary>
        /// Makes two requests in sequence, so its result can report a failure from either step.
        /// </summary>
        public async Task<ServerHttpResponse<ProfileResource>> GetProfileAsync(CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken)
                .ConfigureAwait(false);
            // The home resource is null when the request failed or its body did not deserialize.
            // Status, error code, headers and the deserialization exception are copied so the
            // caller still sees why.
            if (homeResponse.Resource is null)
            {
                return new ServerHttpResponse<ProfileResource>(
                    statusCode: homeResponse.StatusCode,
                    errorCode: homeResponse.ErrorCode,
                    headers: homeResponse.Headers,
                    resource: null,
                    exception: homeResponse.ResourceDeserializationException);
            }

            var profileUrl = homeResponse.Resource.Links.Url(CloudApiRelations.Profile);
            // A home resource without a profile link is reported as 401 Unauthorized, with the
            // home response's headers.
            if (profileUrl is null)
            {
                return new ServerHttpResponse<ProfileResource>(
                    statusCode: System.Net.HttpStatusCode.Unauthorized,
                    headers: homeResponse.Headers,
                    resource: null,
                    exception: null);
            }
            return await _sender
                .SendAsync<ProfileResource>(CreateApiRequest(HttpMethod.Get, profileUrl), cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Gives every API request the same JSON Accept header.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(
            HttpMethod method,
            string url)
        {
            return new ServerHttpRequest(method, url)
                .AddHeader(ApiAcceptHeader);
        }
    }
}
