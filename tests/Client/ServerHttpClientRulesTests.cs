using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.Synchronization.Screenshots;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using SyncServer;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class ServerHttpClientRulesTests
    {
        private readonly ClientHostFixture _client;

        public ServerHttpClientRulesTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task A_server_without_the_v3_tag_list_is_asked_through_v2_from_then_on_until_it_answers_an_error()
        {
            // API version 3.0 with a user and password. The client has to sign in and is sent down
            // the v2 tag list path.
            var server = _client.StartServer(new ServerOptions { ApiVersion = "3.0", User = "ann", Password = "secret" });
            var signedIn = (OAuthHttpAuthenticationResult)await _client.Resolve<TestServerConnection>().TestAsync(server.Url, "ann", "secret", CancellationToken.None);
            // The cache entry is fetched once and read again after the error. The assertions show
            // it changing in place.
            var apiVersion = _client.Resolve<ApiVersionCache>().Get(server.Url);

            using (var httpClient = _client.CreateHttpClient(server, new OAuthCredentials(signedIn.AccessToken)))
            {
                // Publishing creates the list, and it also fills the version cache read just
                // below.
                await httpClient.PublishTagCombinationListAsync(new[] { "Project A" }, CancellationToken.None);
                Assert.Equal("3.0", apiVersion.ApiVersion);
                server.Requests.Clear();

                var list = await httpClient.GetTagCombinationListAsync(null, CancellationToken.None);

                Assert.Equal(new[] { "Project A" }, list.Resource.TagCombinations);
                // With 3.0 cached, the list is read at its v2 path after a single request for the
                // home document.
                Assert.Equal(new[] { "GET /", "GET /tagcombinationlist" }, server.Requests);
            }
            using (var signedOut = _client.CreateHttpClient(server, new OAuthCredentials("expired")))
            {
                // An unknown token is answered 401. After that the cached entry reads 3.1, so the
                // next call no longer takes the v2 path.
                var error = await Assert.ThrowsAsync<HttpStatusCodeException>(() => signedOut.GetTagCombinationListAsync(null, CancellationToken.None));
                Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
            }
            Assert.Equal("3.1", apiVersion.ApiVersion);
        }

        [Fact]
        public async Task A_timeline_is_found_by_its_cached_link_and_a_cached_link_that_fails_is_looked_up_again()
        {
            var server = _client.StartServer(new ServerOptions { ServerVersion = new Version(4, 0) });
            var urlCache = _client.Resolve<UrlCache>();
            using (var httpClient = _client.CreateHttpClient(server))
            {
                var timelineKey = (await httpClient.PublishTimelineAsync(null, "Team tags", V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type), null, false, CancellationToken.None)).Resource.TimelineKey;
                server.Requests.Clear();
                await httpClient.GetTimelineAsync(timelineKey, CancellationToken.None);
                // The link cached when the timeline was published is used directly, with no
                // request for the home document.
                Assert.Equal(new[] { "GET /timelines/" + timelineKey }, server.Requests);

                // A self link the server does not know. The failed lookup must fall back and write
                // the real link back into the cache.
                urlCache.AddTimelineUrl(server.Url, timelineKey, "self", server.Url + "/timelines/moved");
                var found = await httpClient.GetTimelineAsync(timelineKey, CancellationToken.None);

                Assert.Equal(timelineKey, found.Resource.TimelineKey);
                Assert.Equal(server.Url + "/timelines/" + timelineKey, urlCache.GetTimelineUrl(server.Url, timelineKey, "self"));
            }
        }

        [Fact]
        public async Task The_server_version_decides_how_a_server_tag_timeline_is_made_and_whether_a_device_must_be_known_for_screenshots()
        {
            // Versions on each side of the thresholds: 3.9 cannot create a server tag timeline.
            // 4.4 still needs the device in the screenshot state, and 4.5 does not.
            var oldServer = _client.StartServer(new ServerOptions { ServerVersion = new Version(3, 9) });
            var screenshotServer = _client.StartServer(new ServerOptions { ServerVersion = new Version(4, 4) });
            var newServer = _client.StartServer(new ServerOptions { ServerVersion = new Version(4, 5) });
            var deviceInfoReader = _client.Resolve<IDeviceInfoReader>();
            var device = await deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None);
            WebRemoteScreenshotSynchronizationDatabase Screenshots(Server server) =>
                new WebRemoteScreenshotSynchronizationDatabase(_client.Resolve<ServerHttpClientFactory>(), server.Url, NoCredentials.Value, null, deviceInfoReader);

            using (var httpClient = _client.CreateHttpClient(oldServer))
            {
                var error = await Assert.ThrowsAsync<ServerVersionNotSupportedException>(() =>
                    httpClient.PublishTimelineAsync(null, "Team tags", V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type), null, false, CancellationToken.None));
                // Checked against the ServerFeatures table rather than a literal, so a change to
                // the threshold moves the test with it.
                Assert.Equal(ServerFeatures.GetMinServerVersionForFeature(ServerFeatures.CreateServerTagTimeline), error.MinSupportedVersion);
            }
            var olderState = await Screenshots(screenshotServer).GetScreenshotStateAsync(false, CancellationToken.None);
            var newerState = await Screenshots(newServer).GetScreenshotStateAsync(false, CancellationToken.None);

            Assert.Equal(device.EnvironmentId, olderState.Environment.EnvironmentId);
            // Nothing was uploaded to this server, so there is no last sequence.
            Assert.Null(olderState.LastSequence);
            Assert.Null(newerState.Environment);
        }
    }
}
