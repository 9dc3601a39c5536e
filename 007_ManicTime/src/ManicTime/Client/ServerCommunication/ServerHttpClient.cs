/*
 * Gives callers one client for a server URL. Most calls pass straight to the V3 API, while tag
 * combinations, activities and client state choose between the V3 and V2 APIs using a cached API
 * version for that URL. The constructor builds one sender shared by both API objects, fetches the
 * cache entry for the URL and defaults it to 3.1. Each version-switching method tries V3 when the
 * entry says 3.1, falls back to V2 when V3 returns null, records 3.0 after using V2, and resets
 * the entry to 3.1 on any HttpStatusCodeException before rethrowing. Dispose releases the shared
 * sender.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.HttpRequestSending;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClient : IDisposable
    {
        /// <summary>
        /// Values written into the cache entry: only 3.1 makes the version-switching methods try V3
        /// first, and any other value sends them straight to V2.
        /// </summary>
        private const string ApiVersion30 = "3.0";
        private const string ApiVersion31 = "3.1";
        private const string DefaultApiVersion = "3.1";

        /// <summary>
        /// One sender backs both the V2 and V3 API objects, so headers, credentials, retry policy
        /// and caches are the same for either version; it is disposed in Dispose.
        /// </summary>
        private readonly ServerHttpClientSender _sender;
        private readonly ServerApiV2 _apiV2;
        private readonly ServerApiV3 _apiV3;
        /// <summary>
        /// Mutable state read and written by every version-switching method below; its value
        /// decides which API the next such call starts with.
        /// </summary>
        private readonly ApiVersionCacheInstance _apiVersionCache;

        public ServerHttpClient(string serverUrl, IServerHttpCredentials credentials, IEnumerable<KeyValuePair<string, string>> defaultRequestHeaders, JsonSerializerSettings serializerSettings, IServerHttpRetryPolicy retryPolicy, HttpRequestSenderCache httpRequestSenderCache, UrlCache urlCache, ApiVersionCache apiVersionCache, ServerVersionCache serverVersionCache)
        {
            _sender = new ServerHttpClientSender(credentials, defaultRequestHeaders, serializerSettings, retryPolicy, httpRequestSenderCache, serverVersionCache);
            _apiV2 = new ServerApiV2(_sender, serverUrl, urlCache);
            _apiV3 = new ServerApiV3(_sender, serverUrl, urlCache);
            _apiVersionCache = apiVersionCache.Get(serverUrl);
            // A fresh entry starts at 3.1, so the first version-switching call probes V3 before
            // any V2 fallback.
            if (_apiVersionCache.ApiVersion == null)
            {
                _apiVersionCache.ApiVersion = DefaultApiVersion;
            }
        }

        /// <summary>
        /// The methods from here through SendChangesAsync call only the V3 API, with no version
        /// check and no fallback.
        /// </summary>
        public Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
        {
            return _apiV3.GetAuthenticationTypeAsync(cancellationToken);
        }

        public Task<HttpAuthenticationResult> AuthenticateNtlmAsync(ICredentials credentials, CancellationToken cancellationToken)
        {
            return _apiV3.AuthenticateNtlmAsync(credentials, cancellationToken);
        }

        public Task<OAuthHttpAuthenticationResult> AuthenticateOAuthAsync(string username, string password, CancellationToken cancellationToken)
        {
            return _apiV3.AuthenticateOAuthAsync(username, password, cancellationToken);
        }

        public Task<OAuthHttpAuthenticationResult> TestOAuthAsync(string authenticationToken, CancellationToken cancellationToken)
        {
            return _apiV3.TestOAuthAsync(authenticationToken, cancellationToken);
        }

        public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            return _apiV3.GetHomeAsync(cancellationToken);
        }

        public Task<ServerHttpResponse<V3TimelinesResource>> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
        {
            return _apiV3.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, cancellationToken);
        }

        public Task<ServerHttpResponse<V3TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _apiV3.GetTimelineAsync(timelineKey, cancellationToken);
        }

        public Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _apiV3.DeleteTimelineAsync(timelineKey, cancellationToken);
        }

        public Task<ServerHttpResponse<V3TimelineResource>> PublishTimelineAsync(string timelineKey, string name, V3TimelineSchemaResource schema, V3TimelinePropertyResource[] properties, bool republish, CancellationToken cancellationToken)
        {
            // The republish flag is passed through unchanged, letting the caller ask for an
            // existing timeline to be published again.
            return _apiV3.PublishTimeline(timelineKey, name, schema, properties, republish, cancellationToken);
        }

        public Task<ServerHttpResponse<V3TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            return _apiV3.GetChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
        }

        public Task<ServerHttpResponse<V3TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
        {
            return _apiV3.SendChangesAsync(timelineKey, changes, cancellationToken);
        }

        /// <summary>
        /// Example: the entry holds 3.1 and V3 returns null, so V2 is asked, answers, and the entry
        /// becomes 3.0; the next call skips V3 and goes straight to V2, and if that V2 call throws
        /// HttpStatusCodeException the entry returns to 3.1 and V3 is tried again.
        /// </summary>
        public async Task<ServerHttpResponse<V3TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
        {
            try
            {
                // A 3.0 left by an earlier fallback skips this block entirely.
                if (_apiVersionCache.ApiVersion == ApiVersion31)
                {
                    var responseV3 = await _apiV3.GetTagCombinationListAsync(etag, cancellationToken).ConfigureAwait(false);
                    // A null V3 response is not returned; it sends control on to the V2 request
                    // below.
                    if (responseV3 != null)
                    {
                        return responseV3;
                    }
                }

                var responseV2 = await _apiV2.GetTagCombinationListAsync(etag, cancellationToken).ConfigureAwait(false);
                // When V2 also returns null the result is null and the cached version stays as it
                // was.
                if (responseV2 == null)
                    return null;
                // Recording 3.0 makes later calls for this URL skip the V3 attempt.
                _apiVersionCache.ApiVersion = ApiVersion30;
                // The V2 resource is converted to the V3 shape so callers see one result type
                // whichever API answered.
                return CreateServerHttpResponse(V3TagCombinationListResource.CreateFromV2TagCombinationResource(responseV2.Resource), responseV2);
            }
            catch (HttpStatusCodeException)
            {
                // Resetting to 3.1 means a failing server is probed with V3 again on the next call
                // rather than staying pinned to V2.
                _apiVersionCache.ApiVersion = ApiVersion31;
                throw;
            }
        }

        /// <summary>
        /// Follows the same V3-first, V2-fallback and version-recording pattern as
        /// GetTagCombinationListAsync.
        /// </summary>
        public async Task<ServerHttpResponse<V3TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
        {
            try
            {
                if (_apiVersionCache.ApiVersion == ApiVersion31)
                {
                    var responseV3 = await _apiV3.PublishTagCombinationListAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
                    if (responseV3 != null)
                    {
                        return responseV3;
                    }
                }

                var responseV2 = await _apiV2.PublishTagCombinationListAsync(tagCombinations, cancellationToken).ConfigureAwait(false);
                if (responseV2 == null)
                    return null;
                _apiVersionCache.ApiVersion = ApiVersion30;
                return CreateServerHttpResponse(V3TagCombinationListResource.CreateFromV2TagCombinationResource(responseV2.Resource), responseV2);
            }
            catch (HttpStatusCodeException)
            {
                _apiVersionCache.ApiVersion = ApiVersion31;
                throw;
            }
        }

        /// <summary>
        /// V3 and V2 activity resources are not converted into each other, so the result is a pair:
        /// the V3 slot is filled when V3 answered, otherwise the V2 slot.
        /// </summary>
        public async Task<ServerHttpResponse<(V3TimelineResource V3TimelineResource, V2TimelineResource V2TimelineResource)>> GetActivitiesAsync(string timelineKey, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
        {
            try
            {
                if (_apiVersionCache.ApiVersion == ApiVersion31)
                {
                    var responseV3 = await _apiV3.GetActivitiesAsync(timelineKey, fromTime, toTime, cancellationToken).ConfigureAwait(false);
                    if (responseV3 != null)
                    {
                        return CreateServerHttpResponse(new ValueTuple<V3TimelineResource, V2TimelineResource>(responseV3.Resource, null), responseV3);
                    }
                }

                var responseV2 = await _apiV2.GetActivitiesAsync(timelineKey, fromTime, toTime, cancellationToken);
                _apiVersionCache.ApiVersion = ApiVersion30;
                return CreateServerHttpResponse(new ValueTuple<V3TimelineResource, V2TimelineResource>(null, responseV2.Resource), responseV2);
            }
            catch (HttpStatusCodeException)
            {
                _apiVersionCache.ApiVersion = ApiVersion31;
                throw;
            }
        }

        /// <summary>
        /// Same V3-first pattern as GetActivitiesAsync, but driven by a URL given by the caller
        /// instead of a key and time range.
        /// </summary>
        public async Task<ServerHttpResponse<(V3TimelineResource V3TimelineResource, V2TimelineResource V2TimelineResource)>> GetUpdatedActivitiesAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                if (_apiVersionCache.ApiVersion == ApiVersion31)
                {
                    var responseV3 = await _apiV3.GetUpdatedActivitiesAsync(url, cancellationToken).ConfigureAwait(false);
                    if (responseV3 != null)
                    {
                        return CreateServerHttpResponse(new ValueTuple<V3TimelineResource, V2TimelineResource>(responseV3.Resource, null), responseV3);
                    }
                }

                var responseV2 = await _apiV2.GetUpdatedActivitiesAsync(url, cancellationToken).ConfigureAwait(false);
                _apiVersionCache.ApiVersion = ApiVersion30;
                return CreateServerHttpResponse(new ValueTuple<V3TimelineResource, V2TimelineResource>(null, responseV2.Resource), responseV2);
            }
            catch (HttpStatusCodeException)
            {
                _apiVersionCache.ApiVersion = ApiVersion31;
                throw;
            }
        }

        public async Task<ServerHttpResponse> PublishClientStateAsync(ClientStateResource clientState, CancellationToken cancellationToken)
        {
            try
            {
                if (_apiVersionCache.ApiVersion == ApiVersion31)
                {
                    // The V2-shaped client state is converted to the V3 shape only for this
                    // attempt; the fallback below sends the original object.
                    var responseV3 = await _apiV3.PublishClientStateAsync(V3ClientStateResource.CreateFromV2ClientState(clientState), cancellationToken).ConfigureAwait(false);
                    if (responseV3 != null)
                    {
                        return responseV3;
                    }
                }

                var responseV2 = await _apiV2.PublishClientStateAsync(clientState, cancellationToken).ConfigureAwait(false);
                _apiVersionCache.ApiVersion = ApiVersion30;
                return responseV2;
            }
            catch (HttpStatusCodeException)
            {
                _apiVersionCache.ApiVersion = ApiVersion31;
                throw;
            }
        }

        /// <summary>
        /// Copies status code, error code and headers from the raw response and pairs them with the
        /// converted resource, passing null as the last constructor argument.
        /// </summary>
        private static ServerHttpResponse<T> CreateServerHttpResponse<T>(T resource, ServerHttpResponse serverResponse)
        {
            return new ServerHttpResponse<T>(serverResponse.StatusCode, serverResponse.ErrorCode, serverResponse.Headers, resource, null);
        }

        /// <summary>
        /// The environment and screenshot calls also go to the V3 API only.
        /// </summary>
        public Task<ServerHttpResponse<V3EnvironmentsResource>> GetEnvironmentsAsync(bool ownedOnly, CancellationToken cancellationToken)
        {
            return _apiV3.GetEnvironmentsAsync(ownedOnly, cancellationToken);
        }

        public Task<ServerHttpResponse<V3EnvironmentPostResource>> PostEnvironmentsAsync(V3EnvironmentPostResource postResource, CancellationToken cancellationToken)
        {
            return _apiV3.PostEnvironmentAsync(postResource, cancellationToken);
        }

        public Task<ServerHttpResponse<ScreenshotsResource>> GetScreenshotsAsync(CancellationToken cancellationToken)
        {
            return _apiV3.GetScreenshotsAsync(cancellationToken);
        }

        public Task<ServerHttpResponse<ScreenshotResource>> SendScreenshotAsync(string environmentId, ScreenshotResource screenshot, CancellationToken cancellationToken)
        {
            return _apiV3.SendScreenshotAsync(environmentId, screenshot, cancellationToken);
        }

        public void Dispose()
        {
            _sender.Dispose();
        }
    }
}
