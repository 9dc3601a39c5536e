using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Http;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.Synchronization.Screenshots;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using SyncServer;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class ServerDataTests
    {
        private readonly ClientHostFixture _client;

        public ServerDataTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task The_stopwatch_state_is_published_through_v3_and_through_v2_with_the_device()
        {
            var clientState = new ClientStateResource
            {
                ClientEnvironment = new ClientEnvironmentResource { EnvironmentId = "laptop-1", DeviceName = "Laptop" },
                StopwatchState = new StopwatchStateResource { StartTime = new DateTimeOffset(2026, 3, 2, 9, 30, 0, TimeSpan.FromHours(1)), Tags = "Project A, Meeting", Notes = "Kick-off" }
            };
            var v3Server = _client.StartServer();
            // A server reporting API version 3.0 is written to through v2. This shows as PUT
            // instead of POST in the requests checked below.
            var v2Server = _client.StartServer(new ServerOptions { ApiVersion = "3.0" });

            using (var httpClient = _client.CreateHttpClient(v3Server))
                await httpClient.PublishClientStateAsync(clientState, CancellationToken.None);
            using (var httpClient = _client.CreateHttpClient(v2Server))
                await httpClient.PublishClientStateAsync(clientState, CancellationToken.None);

            Assert.Equal("Project A, Meeting", v3Server.ClientState.StopwatchState.Tags);
            // v3 publishing leaves the environment out; only the v2 request carries the device.
            Assert.Null(v3Server.ClientState.ClientEnvironment);
            Assert.Equal(clientState.StopwatchState.StartTime, v2Server.ClientState.StopwatchState.StartTime);
            Assert.Equal("Kick-off", v2Server.ClientState.StopwatchState.Notes);
            Assert.Equal("laptop-1", v2Server.ClientState.ClientEnvironment.EnvironmentId);
            // GET requests are left out, so only the publishing request is compared.
            Assert.Equal(new[] { "POST /clientstate" }, v3Server.Requests.Where(r => !r.StartsWith("GET")));
            Assert.Equal(new[] { "PUT /clientstate" }, v2Server.Requests.Where(r => !r.StartsWith("GET")));
        }

        [Fact]
        public async Task The_activities_of_a_server_tag_timeline_come_from_its_link_and_the_link_is_cached()
        {
            // Version 4.0 is enough to create a server tag timeline; 3.9 is refused in
            // ServerHttpClientRulesTests.
            var server = _client.StartServer(new ServerOptions { ServerVersion = new Version(4, 0) });
            using (var httpClient = _client.CreateHttpClient(server))
            {
                var created = await httpClient.PublishTimelineAsync(null, "Team tags", V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type), null, false, CancellationToken.None);
                var timelineKey = created.Resource.TimelineKey;
                // Cleared so only the requests made by GetActivitiesAsync are compared.
                server.Requests.Clear();
                var activities = await httpClient.GetActivitiesAsync(timelineKey, new DateTime(2026, 3, 2), new DateTime(2026, 3, 3), CancellationToken.None);

                Assert.Equal(ChangeLogSchemas.Tag.Type.Name, created.Resource.Schema.Name);
                Assert.Equal(server.EnvironmentId, created.Resource.HomeEnvironment.EnvironmentId);
                Assert.Equal(timelineKey, activities.Resource.V3TimelineResource.TimelineKey);
                Assert.Empty(activities.Resource.V3TimelineResource.Entities);
                Assert.Null(activities.Resource.V2TimelineResource);
                // The timeline is read first and its activities link is followed. The query string
                // carries the date range, so it is cut off before comparing.
                Assert.Equal(new[] { "GET /timelines/" + timelineKey, "GET /timelines/" + timelineKey + "/activities" }, server.Requests.Select(r => r.Split('?')[0]));
            }
        }

        [Fact]
        public async Task A_device_that_uploads_screenshots_is_an_environment_of_the_server_until_it_is_replaced()
        {
            var server = _client.StartServer();
            var deviceInfoReader = _client.Resolve<IDeviceInfoReader>();
            var device = await deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None);
            var screenshots = new WebRemoteScreenshotSynchronizationDatabase(_client.Resolve<ServerHttpClientFactory>(), server.Url, NoCredentials.Value, null, deviceInfoReader);
            // The sequence 7 passed here is what the screenshot state reports as LastSequence
            // below.
            var screenshot = ScreenshotResource.Create(DateTimeOffset.Now, "jpeg", new byte[] { 0xFF, 0xD8, 0xFF }, 640, 480, 7, true);

            await screenshots.SendScreenshotAsync(screenshot, CancellationToken.None);
            var state = await screenshots.GetScreenshotStateAsync(false, CancellationToken.None);

            Assert.True(state.Enabled);
            Assert.Equal(device.EnvironmentId, state.Environment.EnvironmentId);
            Assert.Equal(7, state.LastSequence);
            // A second upload of the same screenshot, with the same sequence, is answered with an
            // HTTP error status.
            await Assert.ThrowsAsync<HttpStatusCodeException>(() => screenshots.SendScreenshotAsync(screenshot, CancellationToken.None));
            using (var httpClient = _client.CreateHttpClient(server))
            {
                var environments = await httpClient.GetEnvironmentsAsync(true, CancellationToken.None);
                // Replacing the device's environment takes it out of the list, so the second read
                // is empty.
                await httpClient.PostEnvironmentsAsync(new V3EnvironmentPostResource { ReplaceEnvironmentId = device.EnvironmentId }, CancellationToken.None);

                Assert.Equal(new[] { device.EnvironmentId }, environments.Resource.Environments.Select(e => e.Environment.EnvironmentId));
                Assert.Empty((await httpClient.GetEnvironmentsAsync(true, CancellationToken.None)).Resource.Environments);
            }
        }
    }
}
