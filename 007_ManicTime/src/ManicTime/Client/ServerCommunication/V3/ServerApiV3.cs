/*
 * Wraps the version 3 server API: each public method builds a request and sends it through the
 * shared ServerHttpClientSender, and most start by fetching the home resource to find the link
 * they need. Requests made through CreateApiRequest carry the vendor Accept header, and object
 * bodies are serialized with the vendor content type. Per-timeline links (self, getchanges,
 * addchanges, activities) are looked up through the UrlCache first; on a miss or a failed cached
 * call, the timeline is looked up again through GetTimelineAsync, which refreshes the cached self
 * link. The authentication helpers read the scheme the server offers from the WWW-Authenticate
 * header of an anonymous home request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using StringExtensions = Finkit.ManicTime.Shared.Helpers.StringExtensions;

namespace ManicTime.Client.ServerCommunication.V3
{
    public class ServerApiV3
    {
#pragma warning disable PC001

        /// <summary>
        /// Vendor media type used both as the Accept value and as the Content-Type of serialized
        /// request bodies; the screenshot upload builds its own variant from the same prefix.
        /// </summary>
        private static readonly string ApiContentType = "application/vnd.manictime.v3+json";

        /// <summary>
        /// Added to every request this class builds, so the server answers in the v3
        /// representation.
        /// </summary>
        private static readonly KeyValuePair<string, string> ApiAcceptHeader =
            new KeyValuePair<string, string>("Accept", ApiContentType);

        /// <summary>
        /// Shared sender that does the HTTP work; callers' status-code rules travel on each
        /// ServerHttpRequest.
        /// </summary>
        private readonly ServerHttpClientSender _sender;
        /// <summary>
        /// Root URL of the server; it is the home request target and also the first part of every
        /// UrlCache key.
        /// </summary>
        private readonly string _serverUrl;
        /// <summary>
        /// Cache of per-timeline links keyed by server URL, timeline key and link relation, so
        /// repeat calls can skip the home and timelines round trips.
        /// </summary>
        private readonly UrlCache _urlCache;

        /// <summary>
        /// Only serverUrl is null-checked; sender and urlCache are stored as given.
        /// </summary>
        public ServerApiV3(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
        {
            if (serverUrl == null) throw new ArgumentNullException("serverUrl");
            _sender = sender;
            _serverUrl = serverUrl;
            _urlCache = urlCache;
        }

        /// <summary>
        /// Sends an anonymous home request with 401 allowed as a normal answer, so an
        /// unauthenticated server yields its challenge headers instead of an exception. Returns the
        /// lowercased scheme from WWW-Authenticate, or null when that header is absent.
        /// </summary>
        public async Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
        {
            var headers = (await _sender.SendAsync(
                CreateApiRequest(HttpMethod.Get, _serverUrl)
                    .SetCredentials(NoCredentials.Value)
                    .DisableEnsureSuccessStatusCode(HttpStatusCode.Unauthorized),
                cancellationToken)
                .ConfigureAwait(false))
                .Headers;
            return GetAuthenticationType(headers);
        }

        /// <summary>
        /// A 200 means the NTLM credentials worked. Otherwise the offered scheme decides: if the
        /// server still asks for NTLM the credentials were rejected, and any other scheme is
        /// reported as unsupported along with the scheme name.
        /// </summary>
        public async Task<HttpAuthenticationResult> AuthenticateNtlmAsync(ICredentials credentials, CancellationToken cancellationToken)
        {
            if (credentials == null) throw new ArgumentNullException("credentials");

            var response = await _sender.SendAsync(
                CreateApiRequest(HttpMethod.Get, _serverUrl)
                    .SetCredentials(new NtlmCredentials(credentials))
                    .DisableEnsureSuccessStatusCode(HttpStatusCode.Unauthorized),
                    cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.OK)
                return new HttpAuthenticationResult(HttpAuthenticationStatus.Success, HttpAuthenticationMethods.Ntlm);

            var authenticationType = GetAuthenticationType(response.Headers);
            return new HttpAuthenticationResult(
                authenticationType == HttpAuthenticationMethods.Ntlm
                    ? HttpAuthenticationStatus.InvalidCredentials
                    : HttpAuthenticationStatus.UnsupportedAuthenticationMethod,
                authenticationType);
        }

        /// <summary>
        /// Password grant flow: an anonymous home request confirms the server offers Bearer and
        /// provides the token link, then the username and password are form-posted to that link. A
        /// 400 with invalid_grant, or with no readable body, maps to InvalidCredentials; other 400
        /// errors and a missing token throw.
        /// </summary>
        public async Task<OAuthHttpAuthenticationResult> AuthenticateOAuthAsync(string username, string password, CancellationToken cancellationToken)
        {
            if (username == null) throw new ArgumentNullException("username");
            if (password == null) throw new ArgumentNullException("password");

            var response = await _sender.SendAsync<HomeResource>(
                CreateApiRequest(HttpMethod.Get, _serverUrl)
                    .SetCredentials(NoCredentials.Value)
                    .DisableEnsureSuccessStatusCode(HttpStatusCode.Unauthorized),
                cancellationToken)
                .ConfigureAwait(false);

            var authenticationType = GetAuthenticationType(response.Headers);
            if (authenticationType != HttpAuthenticationMethods.Bearer)
                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, authenticationType);

            // The scheme check comes first, so a non-Bearer server gets
            // UnsupportedAuthenticationMethod even when its body could not be read; only after
            // that is a deserialization failure fatal, because the token link is needed.
            if (response.ResourceDeserializationException != null)
                throw new InvalidOperationException("Error deserializing http content", response.ResourceDeserializationException);

            var url = response.Resource.Links.Url("manictime/token");
            if (url == null)
                throw new InvalidOperationException("Token url not found.");

            // Values are URL-encoded so that characters such as & or = inside a username or
            // password cannot split or add form fields.
            var content = new StringContent(
                "grant_type=password"
                + "&username=" + QueryStringHelper.UrlEncode(username)
                + "&password=" + QueryStringHelper.UrlEncode(password),
                null,
                MediaTypes.FormUrlEncoded);

            // 400 is allowed through because that is how the token endpoint reports a bad grant;
            // the body then holds the error code read below.
            var tokenResponse = await _sender.SendAsync<V3RopcgResponseResource>(
                CreateApiRequest(HttpMethod.Post, url)
                    .SetCredentials(NoCredentials.Value)
                    .DisableEnsureSuccessStatusCode(HttpStatusCode.BadRequest)
                    .SetContent(content),
                cancellationToken)
                .ConfigureAwait(false);

            if (tokenResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 whose body did not deserialize falls through to InvalidCredentials rather
                // than throwing.
                if (tokenResponse.Resource != null && !tokenResponse.Resource.Error.EqualsIgnoringCase("invalid_grant"))
                    throw new InvalidOperationException("Unknown error: " + tokenResponse.Resource?.Error);

                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, authenticationType);
            }

            if (tokenResponse.Resource?.Token == null)
                throw new InvalidOperationException("Token not received");

            return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.Success, authenticationType, tokenResponse.Resource?.Token);
        }

        /// <summary>
        /// Checks a stored token: an anonymous request confirms the server still offers Bearer,
        /// then the same home request is repeated with the token. Any status other than 401 that
        /// comes back counts as success and echoes the token in the result.
        /// </summary>
        public async Task<OAuthHttpAuthenticationResult> TestOAuthAsync(string authenticationToken, CancellationToken cancellationToken)
        {
            if (authenticationToken == null) throw new ArgumentNullException("authenticationToken");

            var response = CreateApiRequest(HttpMethod.Get, _serverUrl)
                .SetCredentials(NoCredentials.Value)
                .DisableEnsureSuccessStatusCode(HttpStatusCode.Unauthorized);

            var serverResponse = await _sender.SendAsync<HomeResource>(response, cancellationToken).ConfigureAwait(false);

            var authenticationType = GetAuthenticationType(serverResponse.Headers);
            if (authenticationType != HttpAuthenticationMethods.Bearer)
                return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, 
                    authenticationType);

            var request = CreateApiRequest(HttpMethod.Get, _serverUrl)
                .SetCredentials(new OAuthCredentials(authenticationToken))
                .DisableEnsureSuccessStatusCode(HttpStatusCode.Unauthorized);

            var result = await _sender.SendAsync<HomeResource>(request, cancellationToken).ConfigureAwait(false);
            return result.StatusCode != HttpStatusCode.Unauthorized 
                ? new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.Success, authenticationType, authenticationToken) 
                : new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, authenticationType);
        }

        /// <summary>
        /// Home resource is the link root most other methods navigate from. No status code is
        /// exempted here, so error handling is left to the sender's default.
        /// </summary>
        public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            var request = CreateApiRequest(HttpMethod.Get, _serverUrl);

            return _sender.SendAsync<HomeResource>(request, cancellationToken);
        }

        /// <summary>
        /// Discovers the timelines collection from the home links, then adds filters as query
        /// parameters; ownedOnly goes through bool.ToString, giving True or False.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelinesResource>> GetTimelinesAsync(
            string timelineKey,
            bool ownedOnly,
            string environmentId,
            string schemaName,
            CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/timelines");
            if (url == null)
                throw new InvalidOperationException("Timelines link not present.");

            var fullUrl = new UriBuilder(url)
                .WithQueryParameter("timelineKey", timelineKey)
                .WithQueryParameter("ownedOnly", ownedOnly.ToString())
                .WithQueryParameter("environmentId", environmentId)
                .WithQueryParameter("schemaName", schemaName)
                .ToString();

            var request = CreateApiRequest(HttpMethod.Get, fullUrl);

            return await _sender.SendAsync<V3TimelinesResource>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Tries the cached self link first; on a miss it queries the collection filtered by key
        /// and caches the found timeline's self link. When no timeline matches, the response is
        /// still returned, with a null resource, which callers treat as not found.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timelineInCache = await TryGetTimelineFromCachedUrlAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineInCache != null)
                return timelineInCache;

            var response = await GetTimelinesAsync(timelineKey, false, null, null, cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the server returns more than one timeline with this key.
            var timeline = response.Resource.Timelines.SingleOrDefault(t => t.TimelineKey == timelineKey);
            if (timeline != null)
                _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "self", timeline.Links.Url("self"));

            return response.WithResource(timeline);
        }

        public async Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // GetTimelineAsync returns a response rather than null when the key is missing, so a
            // missing timeline is a response without a resource.
            if (timelineResponse.Resource == null)
                throw new InvalidOperationException("Timeline " + timelineKey + " not found on server '" + _serverUrl + "'.");

            // Deletes through the timeline's own self link rather than a URL built from the key.
            var deleteRequest = CreateApiRequest(HttpMethod.Delete, timelineResponse.Resource.Links.Url("self"));
            return await _sender.SendAsync(deleteRequest, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// A null timelineKey means creating a server tag timeline, which only the tag schema may
        /// do. Servers without the CreateServerTagTimeline feature but with ServerTagTimeline are
        /// served by a separate endpoint; servers with neither throw
        /// ServerVersionNotSupportedException carrying the minimum version. A non-null key, or a
        /// capable server, gets a normal POST to the timelines collection.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelineResource>> PublishTimeline(string timelineKey, string name, V3TimelineSchemaResource schema, V3TimelinePropertyResource[] properties, bool republish, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/timelines");
            if (url == null)
                throw new InvalidOperationException("Cannot publish timelines to selected server.");
 
            // Short-circuit evaluation means schema is only read when timelineKey is null.
            if (timelineKey == null && schema.Name != ChangeLogSchemas.Tag.Type.Name)
                throw new InvalidOperationException("Only server tag timelines are supported.");

            if (timelineKey == null && !ServerFeatures.SupportsFeature(ServerFeatures.CreateServerTagTimeline, homeResponse.ServerVersion))
            {
                if (ServerFeatures.SupportsFeature(ServerFeatures.ServerTagTimeline, homeResponse.ServerVersion) == false)
                    throw new ServerVersionNotSupportedException("Server does not support creating server timelines from remote device.",
                        ServerFeatures.GetMinServerVersionForFeature(ServerFeatures.CreateServerTagTimeline));

                // The trailing slash makes the relative path resolve under the server URL: a
                // server path of /mt yields /mt/personal/dayview/createservertagtimeline/, while
                // without it the ./ would resolve against the parent and drop /mt.
                var fullUrl = new Uri(new Uri(_serverUrl + "/"),new Uri("./personal/dayview/createservertagtimeline/", UriKind.Relative)).AbsoluteUri;
                // On Android the POST goes through the content overload with an empty string body;
                // elsewhere it is sent without content.
                var result = SystemInfo.Current.OperatingSystem == "android" 
                    ? await _sender.SendAsync<dynamic>(CreateApiRequest(HttpMethod.Post, fullUrl, string.Empty), cancellationToken).ConfigureAwait(false) 
                    : await _sender.SendAsync<dynamic>(CreateApiRequest(HttpMethod.Post, fullUrl), cancellationToken).ConfigureAwait(false);

                // The response is read dynamically for its timelineKey, and the full timeline is
                // then loaded, which also caches its self link.
                return await GetTimelineAsync(result.Resource["timelineKey"].ToString(), cancellationToken).ConfigureAwait(false);
            }

            // UpdateProtocol is fixed to Changes, the protocol the getchanges and addchanges links
            // below are used with.
            var resource = new V3TimelineResource
            {
                TimelineKey = timelineKey,
                Name = name,
                Schema = schema,
                UpdateProtocol = "Changes",
                Properties = properties,
                Republish = republish
            };

            return await _sender.SendAsync<V3TimelineResource>(CreateApiRequest(HttpMethod.Post, url, resource), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Cached getchanges link first; any exception from it is logged and the link is
        /// rediscovered through GetTimelineAsync. A missing timeline or a timeline without the link
        /// throws.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            var changesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/getchanges");
            if (changesUrl != null)
            {
                try
                {
                    return await GetChangesFromUrlAsync(changesUrl, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            var getTimelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (getTimelineResponse.Resource == null)
                throw new InvalidOperationException("Timeline not found: " + timelineKey);

            changesUrl = getTimelineResponse.Resource.Links.Url("manictime/getchanges");
            if (changesUrl == null)
                throw new InvalidOperationException("Timeline '" + timelineKey + "' does not contain get changes link.");

            return await GetChangesFromUrlAsync(getTimelineResponse.Resource.Links.Url("manictime/getchanges"), afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Same cached-link-then-lookup pattern as GetChangesAsync, but after a lookup the
        /// addchanges link is stored in the cache so later sends skip the lookup.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
        {
            var addChangesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges");
            if (addChangesUrl != null)
            {
                try
                {
                    return await _sender.SendAsync<V3TimelineResource>(CreateApiRequest(HttpMethod.Post, addChangesUrl, changes), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            var getTimelineResponse = await GetTimelineAsync(timelineKey, cancellationToken);
            if (getTimelineResponse.Resource == null)
                throw new InvalidOperationException("Timeline not found: " + timelineKey);

            addChangesUrl = getTimelineResponse.Resource.Links.Url("manictime/addchanges");
            if (addChangesUrl == null)
                throw new InvalidOperationException("Timeline '" + timelineKey + "' does not contain add changes link.");

            _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges", addChangesUrl);
            return await _sender.SendAsync<V3TimelineResource>(CreateApiRequest(HttpMethod.Post, addChangesUrl, changes), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null rather than a response when the server has no environments link, so callers
        /// must check for null before reading the result.
        /// </summary>
        public async Task<ServerHttpResponse<V3EnvironmentsResource>> GetEnvironmentsAsync(bool ownedOnly, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/environments");
            if (url == null) return null;

            var uriBuilder = new UriBuilder(url)
                .WithQueryParameter("ownedOnly", ownedOnly.ToString());

            var request = CreateApiRequest(HttpMethod.Get, uriBuilder.ToString());

            return await _sender.SendAsync<V3EnvironmentsResource>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike GetEnvironmentsAsync, a missing environments link is an error here.
        /// </summary>
        public async Task<ServerHttpResponse<V3EnvironmentPostResource>> PostEnvironmentAsync(V3EnvironmentPostResource postResource, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/environments");
            if (url == null) throw new InvalidOperationException("Environments link not present.");

            return await _sender
                .SendAsync<V3EnvironmentPostResource>(CreateApiRequest(HttpMethod.Post, url, postResource), cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<ScreenshotsResource>> GetScreenshotsAsync(CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/screenshots");
            if (url == null) throw new InvalidOperationException("Screenshots link not present.");

            return await _sender
                .SendAsync<ScreenshotsResource>(CreateApiRequest(HttpMethod.Get, url), cancellationToken)
                .ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<ScreenshotResource>> SendScreenshotAsync(string environmentId, ScreenshotResource screenshot, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var url = homeResponse.Resource.Links.Url("manictime/screenshots");
            if (url == null) throw new InvalidOperationException("Screenshots link not present.");

            // The environment id becomes an extra path segment after the screenshots link;
            // applicationChanged is nullable, so ?. passes null when it has no value.
            var fullUrl = new UriBuilder(url + "/" + environmentId)
                .WithQueryParameter("time", SharedDateTimeHelper.FormatIso8601(screenshot.Time))
                .WithQueryParameter("width", screenshot.Width.ToString())
                .WithQueryParameter("height", screenshot.Height.ToString())
                .WithQueryParameter("sequence", screenshot.Sequence.ToString())
                .WithQueryParameter("applicationChanged", screenshot.ApplicationChanged?.ToString())
                .ToString();

            // Image bytes are sent raw, not serialized, and the Content-Type suffix comes from the
            // screenshot format, e.g. format png gives application/vnd.manictime.v3+png.
            var content = new ByteArrayContent(screenshot.Image);
            content.Headers.Add("Content-Type", "application/vnd.manictime.v3+" + screenshot.Format);

            // Built directly instead of through CreateApiRequest because the body is already
            // binary; the Accept header is still added by hand.
            var request = new ServerHttpRequest(HttpMethod.Post, fullUrl)
                .AddHeader(ApiAcceptHeader)
                .SetContent(content);

            var response = await _sender
                .SendAsync<ScreenshotResource>(request, cancellationToken)
                .ConfigureAwait(false);
            // Status is checked explicitly on the returned response before it goes back to the
            // caller.
            response.EnsureSuccessStatusCode();
            return response;
        }

        /// <summary>
        /// 409 Conflict is passed back as a response instead of thrown, and the body is
        /// deserialized only on success, so a 409 response has a null resource for callers to
        /// detect.
        /// </summary>
        private Task<ServerHttpResponse<V3TimelineResource>> GetChangesFromUrlAsync(string changesUrl, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            var fullUrl = new UriBuilder(changesUrl)
                .WithQueryParameter("afterChangeId", afterChangeId)
                .WithQueryParameter("maxChangeCount", maxChangeCount?.ToString())
                .ToString();

            var request = CreateApiRequest(HttpMethod.Get, fullUrl)
                .DisableEnsureSuccessStatusCode(HttpStatusCode.Conflict);

            request.DeserializeOnlyOnSuccessStatusCode = true;

            return _sender.SendAsync<V3TimelineResource>(request, cancellationToken);
        }

        /// <summary>
        /// Returns null for both a cache miss and a failed cached request. On failure the self
        /// entry is removed, so the next GetTimelineAsync goes straight to the collection lookup
        /// and stores a fresh link.
        /// </summary>
        private async Task<ServerHttpResponse<V3TimelineResource>> TryGetTimelineFromCachedUrlAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var requestUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "self");
            if (requestUrl != null)
            {
                try
                {
                    return await _sender.SendAsync<V3TimelineResource>(
                        CreateApiRequest(HttpMethod.Get, requestUrl),
                        cancellationToken).ConfigureAwait(false);

                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                    _urlCache.RemoveTimelineUrl(_serverUrl, timelineKey, "self");
                }

            }
            return null;
        }

        /// <summary>
        /// Only the first WWW-Authenticate value is used; no header gives null.
        /// </summary>
        private static string GetAuthenticationType(HttpHeaders headers)
        {
            IEnumerable<string> values;
            if (!headers.TryGetValues("WWW-Authenticate", out values))
                return null;

            return GetAuthenticationType(values.FirstOrDefault());
        }

        /// <summary>
        /// The scheme is the text before the first space or comma, trimmed and lowercased: Bearer
        /// realm=x gives bearer, NTLM gives ntlm, and Negotiate, NTLM in one value gives negotiate.
        /// </summary>
        private static string GetAuthenticationType(string wwwAuthenticateHeaderValue)
        {
            var spaceIndex = wwwAuthenticateHeaderValue.IndexOfAny(new[] { ' ', ',' });
            return spaceIndex != -1
                ? wwwAuthenticateHeaderValue.Substring(0, spaceIndex).Trim().ToLowerInvariant()
                : wwwAuthenticateHeaderValue.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Returns null when the server has no clientState link.
        /// </summary>
        public async Task<ServerHttpResponse> PublishClientStateAsync(V3ClientStateResource clientState, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken);
            var url = homeResponse.Resource.Links.Url("manictime/clientState");
            if (url == null)
                return null;

            return await _sender.SendAsync(CreateApiRequest(HttpMethod.Post, url, clientState), 
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// A non-empty etag is sent as If-None-Match, and 304 Not Modified is allowed through, so
        /// an unchanged list comes back as a 304 response instead of an exception. Returns null
        /// when the link is absent.
        /// </summary>
        public async Task<ServerHttpResponse<V3TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken);
            var url = homeResponse.Resource.Links.Url("manictime/tagcombinationlist");
            if (url == null)
                return null;

            var request = CreateApiRequest(HttpMethod.Get, url).DisableEnsureSuccessStatusCode(HttpStatusCode.NotModified);
            if (!string.IsNullOrEmpty(etag))
                request.Headers.Add("If-None-Match", etag);

            return await _sender.SendAsync<V3TagCombinationListResource>(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the full list of combinations as one resource; null when the server has no
        /// tagcombinationlist link.
        /// </summary>
        public async Task<ServerHttpResponse<V3TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
        {
            var homeResponse = await GetHomeAsync(cancellationToken);
            var url = homeResponse.Resource.Links.Url("manictime/tagcombinationlist");
            if (url == null)
                return null;

            var resource = new V3TagCombinationListResource { TagCombinations = tagCombinations };
            return await _sender.SendAsync<V3TagCombinationListResource>(CreateApiRequest(HttpMethod.Post, url, resource), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Cached activities link first, falling back to a timeline lookup on a miss or on any
        /// exception. The rediscovered link is not written back to the cache here.
        /// </summary>
        public async Task<ServerHttpResponse<V3TimelineResource>> GetActivitiesAsync(
            string timelineKey,
            DateTime fromTime,
            DateTime toTime,
            CancellationToken cancellationToken)
        {
            var activitiesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/activities");
            if (activitiesUrl != null)
            {
                try
                {
                    return await GetActivitiesFromUrlAsync(activitiesUrl, fromTime, toTime, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            var getTimelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (getTimelineResponse.Resource == null)
                throw new InvalidOperationException("Timeline not found: " + timelineKey);

            activitiesUrl = getTimelineResponse.Resource.Links.Url("manictime/activities");
            if (activitiesUrl == null)
                throw new InvalidOperationException("Timeline '" + timelineKey + "' does not contain activities link.");

            return await GetActivitiesFromUrlAsync(activitiesUrl, fromTime, toTime, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Both bounds are formatted as ISO 8601 query parameters before the GET.
        /// </summary>
        private Task<ServerHttpResponse<V3TimelineResource>> GetActivitiesFromUrlAsync(string activitiesUrl, DateTime fromTime, DateTime toTime,
            CancellationToken cancellationToken)
        {
            var fullUrl = new UriBuilder(activitiesUrl)
                .WithQueryParameter("fromTime", SharedDateTimeHelper.FormatIso8601(fromTime))
                .WithQueryParameter("toTime", SharedDateTimeHelper.FormatIso8601(toTime))
                .ToString();

            var request = CreateApiRequest(HttpMethod.Get, fullUrl);
            return _sender.SendAsync<V3TimelineResource>(request, cancellationToken);
        }

        /// <summary>
        /// Sends a GET to the caller's URL exactly as given, with only the API Accept header added.
        /// </summary>
        public Task<ServerHttpResponse<V3TimelineResource>> GetUpdatedActivitiesAsync(string url, CancellationToken cancellationToken)
        {
            var request = CreateApiRequest(HttpMethod.Get, url);
            return _sender.SendAsync<V3TimelineResource>(request, cancellationToken);            
        }

        #region CreateApiRequest

        /// <summary>
        /// Bodiless request with the API Accept header.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
        {
            var request = new ServerHttpRequest(method, url)
                .AddHeader(ApiAcceptHeader);
            return request;
        }

        /// <summary>
        /// Request whose content object is serialized with the shared serializer settings and
        /// labelled with the vendor content type.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
        {
            var request = new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings)
                .AddHeader(ApiAcceptHeader);
            return request;
        }

        #endregion
    }
}
