/*
 * Client for the V2 server API that finds endpoint URLs by following links by relation name
 * instead of building them. Most calls first fetch the home document, or a timeline's links, and
 * then send a request through the shared sender with the vendor Accept header. Timeline URLs are
 * cached in UrlCache, keyed by server URL, timeline key and relation. A cached URL is tried first,
 * and if it throws, the error is logged and the code falls back to fresh discovery. When the
 * server lists no matching link, the publish and tag methods return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.ServerCommunication.V2.Resources;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication.V2
{
  public class ServerApiV2
  {
    /// <summary>
    /// One vendor media type serves both as the Accept header and as the content type of request
    /// bodies.
    /// </summary>
    private static readonly string ApiContentType = "application/vnd.manictime.v2+json";
    private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

    private readonly ServerHttpClientSender _sender;
    private readonly string _serverUrl;
    private readonly UrlCache _urlCache;

    /// <summary>
    /// Only serverUrl is checked for null; sender and urlCache are stored as given.
    /// </summary>
    public ServerApiV2(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
    {
      if (serverUrl == null) throw new ArgumentNullException(nameof(serverUrl));
      _sender = sender;
      _serverUrl = serverUrl;
      _urlCache = urlCache;
    }

    /// <summary>
    /// GET on the server root URL; every discovery path in this class starts from this home
    /// document.
    /// </summary>
    public Task<ServerHttpResponse<V2HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
    {
      return _sender.SendAsync<V2HomeResource>(
        CreateApiRequest(HttpMethod.Get, _serverUrl),
        cancellationToken);
    }

    /// <summary>
    /// Returns null when the home document has no tag combination list link.
    /// </summary>
    public async Task<ServerHttpResponse<TagCombinationListResource>> GetTagCombinationListAsync(
      string etag, CancellationToken cancellationToken)
    {
      var tagCombinationListUrl = (await GetHomeAsync(cancellationToken)).Resource.Links.Url("manictime/tagcombinationlist");
      if (tagCombinationListUrl == null) return null;

      // A 304 Not Modified is excluded from the success check, so a matching ETag comes back as a
      // normal response instead of an exception.
      var request = CreateApiRequest(HttpMethod.Get, tagCombinationListUrl)
        .DisableEnsureSuccessStatusCode(System.Net.HttpStatusCode.NotModified);
      // The conditional header is added only for a non-empty etag, so a first call always asks for
      // the full list.
      if (!string.IsNullOrEmpty(etag)) request.Headers.Add("If-None-Match", etag);

      return await _sender.SendAsync<TagCombinationListResource>(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// POSTs the given array to the same link the GET uses, and returns null when that link is
    /// absent.
    /// </summary>
    public async Task<ServerHttpResponse<TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
    {
      var tagCombinationListUrl = (await GetHomeAsync(cancellationToken)).Resource.Links.Url("manictime/tagcombinationlist");
      if (tagCombinationListUrl == null) return null;

      var content = new TagCombinationListResource {TagCombinations = tagCombinations};
      return await _sender.SendAsync<TagCombinationListResource>(CreateApiRequest(HttpMethod.Post, tagCombinationListUrl, content), cancellationToken)
        .ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the cached activities URL first, then resolves the timeline and reads its activities
    /// link. Errors from this second attempt propagate to the caller.
    /// </summary>
    public async Task<ServerHttpResponse<V2TimelineResource>> GetActivitiesAsync(string timelineKey, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
      var activitiesUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/activities");
      if (activitiesUrl != null)
      {
        // This catches every exception type, including OperationCanceledException, so a cancelled
        // cached call still moves on to the fallback, which gets the same token.
        try
        {
          return await GetActivitiesFromUrlAsync(activitiesUrl, fromTime, toTime, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
          // Cached url failed, fallback
        }
      }

      var timelineResource = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      // GetTimelineAsync returns a null Resource when no listed timeline has this key, and this
      // line turns that into an exception.
      if (timelineResource.Resource == null) throw new InvalidOperationException("Timeline not found: " + timelineKey);

      activitiesUrl = timelineResource.Resource.Links.Url("manictime/activities");
      if (activitiesUrl == null) throw new InvalidOperationException("Timeline '" + timelineKey + "' does not contain activities link.");

      return await GetActivitiesFromUrlAsync(activitiesUrl, fromTime, toTime, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a GET to a URL the caller supplies, with no discovery or caching.
    /// </summary>
    public Task<ServerHttpResponse<V2TimelineResource>> GetUpdatedActivitiesAsync(string url, CancellationToken cancellationToken)
    {
      return _sender.SendAsync<V2TimelineResource>(
        CreateApiRequest(HttpMethod.Get, url),
        cancellationToken);
    }

    /// <summary>
    /// PUTs the client state to the clientState link and returns the untyped response, or null when
    /// the link is absent.
    /// </summary>
    public async Task<ServerHttpResponse> PublishClientStateAsync(ClientStateResource clientState, CancellationToken cancellationToken)
    {
      var url = (await GetHomeAsync(cancellationToken)).Resource.Links.Url("manictime/clientState");
      if (url == null) return null;
      return await _sender.SendAsync(
        CreateApiRequest(HttpMethod.Put, url, clientState),
        cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds fromTime and toTime as ISO 8601 query parameters to the activities URL before the GET.
    /// </summary>
    private Task<ServerHttpResponse<V2TimelineResource>> GetActivitiesFromUrlAsync(string activitiesUrl, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
      var uri = new UriBuilder(activitiesUrl)
        .WithQueryParameter("fromTime", SharedDateTimeHelper.FormatIso8601(fromTime))
        .WithQueryParameter("toTime", SharedDateTimeHelper.FormatIso8601(toTime))
        .ToString();
      return _sender.SendAsync<V2TimelineResource>(
        CreateApiRequest(HttpMethod.Get, uri),
        cancellationToken);
    }

    /// <summary>
    /// Looks up a timeline by key: first through the cached self URL, then by listing timelines
    /// filtered by key.
    /// </summary>
    private async Task<ServerHttpResponse<V2TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
    {
      var response = await TryGetTimelineFromCachedUrlAsync(timelineKey, cancellationToken).ConfigureAwait(false);
      if (response != null) return response;

      var timelinesResponse = await GetTimelinesAsync(timelineKey, false, null, null, cancellationToken).ConfigureAwait(false);
      // SingleOrDefault throws if the list holds two timelines with the same key, and yields null
      // if it holds none.
      var timeline = timelinesResponse.Resource.Timelines.SingleOrDefault(t => t.TimelineKey == timelineKey);
      if (timeline != null)
      {
        // The self link is cached only when a match exists, so later lookups can skip the listing
        // step.
        _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "self", timeline.Links.Url("self"));
      }
      // Returns the list response with its resource replaced by the chosen timeline, which may be
      // null.
      return timelinesResponse.WithResource(timeline);
    }

    /// <summary>
    /// Throws when the home document has no timelines link. ownedOnly is sent as the text of
    /// bool.ToString, "True" or "False".
    /// </summary>
    private async Task<ServerHttpResponse<V2TimelinesResource>> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
    {
      var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
      var timelinesUrl = home.Resource.Links.Url("manictime/timelines");
      if (timelinesUrl == null) throw new InvalidOperationException("Timelines link not present.");

      var uri = new UriBuilder(timelinesUrl)
        .WithQueryParameter("timelineKey", timelineKey)
        .WithQueryParameter("ownedOnly", ownedOnly.ToString())
        .WithQueryParameter("environmentId", environmentId)
        .WithQueryParameter("schemaName", schemaName)
        .ToString();
      return await _sender.SendAsync<V2TimelinesResource>(
        CreateApiRequest(HttpMethod.Get, uri),
        cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when there is no cached self URL or the request fails. A failed entry is
    /// removed so the next call goes straight to discovery.
    /// </summary>
    private async Task<ServerHttpResponse<V2TimelineResource>> TryGetTimelineFromCachedUrlAsync(string timelineKey, CancellationToken cancellationToken)
    {
      var timelineUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "self");
      if (timelineUrl != null)
      {
        try
        {
          return await _sender.SendAsync<V2TimelineResource>(
            CreateApiRequest(HttpMethod.Get, timelineUrl), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
          _urlCache.RemoveTimelineUrl(_serverUrl, timelineKey, "self");
          // Cached url failed, fallback
        }
      }
      return null;
    }

    /// <summary>
    /// Builds a request with no body that carries only the vendor Accept header.
    /// </summary>
    private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
    {
      return new ServerHttpRequest(method, url)
        .AddHeader(ApiAcceptHeader);
    }

    /// <summary>
    /// Builds a request whose body is content, serialized with the shared serializer settings and
    /// labelled with the vendor media type.
    /// </summary>
    private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
    {
      return new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings)
        .AddHeader(ApiAcceptHeader);
    }
  }
}
