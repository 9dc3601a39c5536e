/*
 * Fetches the tag combination list from the configured server with a conditional request built
 * from the cached entity tag. It returns null when no server URL is set or sync is paused. It
 * returns the shared NoChanges instance when the response or its resource is null, and a new list
 * with the server's entity tag otherwise. The synchronization service treats null as a reason to
 * delete its local list.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Profiling;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationListService
  {
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ServerHttpClientFactory _serverHttpClientFactory;

    public ServerTagCombinationListService(GlobalAppSettings globalAppSettings, ServerHttpClientFactory serverHttpClientFactory)
    {
      _globalAppSettings = globalAppSettings;
      _serverHttpClientFactory = serverHttpClientFactory;
    }

    public async Task<ServerTagCombinationList> GetTagCombinationListFromServerAsync(string etag, CancellationToken cancellationToken)
    {
      cancellationToken.ThrowIfCancellationRequested();
      using (Profiler.NewTask("TagCombinationListService.GetTagCombinationListFromServer"))
      {
        var server = _globalAppSettings.GetSnapshot().GetServer();
        // server?.Url == null also covers a missing server, so server.IsSyncPaused is read only
        // when a server exists.
        if (server?.Url == null || server.IsSyncPaused)
          return null;

        using (var httpClient = _serverHttpClientFactory.CreateHttpClient(server.Url, server.Credentials, server.DefaultRequestHeaders))
        {
          // The stored tag is normalized to quoted form before it is sent, see
          // EnsureCacheTimestampDoubleQuoted.
          var response = await httpClient.GetTagCombinationListAsync(EnsureCacheTimestampDoubleQuoted(etag), cancellationToken).ConfigureAwait(false);
          if (response?.Resource == null)
            return ServerTagCombinationList.NoChanges;

          return new ServerTagCombinationList(response.ETag, response.Resource.TagCombinations);
        }
      }
    }

    /// <summary>
    /// Blank input gives null, so no tag is sent. abc becomes "abc", and a value that is already
    /// quoted is kept as it is.
    /// </summary>
    private string EnsureCacheTimestampDoubleQuoted(string cacheTimestamp)
    {
      if (string.IsNullOrWhiteSpace(cacheTimestamp))
        return null;

      // The length check stops a lone quote character from counting as quoted; a single " becomes
      // three quote characters.
      if (cacheTimestamp.Length >= 2 && cacheTimestamp.StartsWith("\"") && cacheTimestamp.EndsWith("\""))
        return cacheTimestamp; // already double quoted

      return $"\"{cacheTimestamp}\""; // double quote it
    }
  }
}
