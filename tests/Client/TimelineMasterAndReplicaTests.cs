using System;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class TimelineMasterAndReplicaTests
    {
        private readonly ClientHostFixture _client;

        public TimelineMasterAndReplicaTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task A_device_timeline_turns_replica_when_the_settings_share_its_type_with_the_server_and_master_again_when_they_stop()
        {
            var device = await _client.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(CancellationToken.None);
            var timelines = _client.Resolve<ITimelineService>();
            // The timeline carries this device's EnvironmentId and DeviceName, so it counts as the
            // device's own timeline.
            await timelines.CreateTimelineAsync(CreateTimeline.ClientMaster("device-documents", 1, "Documents", ChangeLogSchemas.Document, null,
                new SystemEnvironment { EnvironmentId = device.EnvironmentId, DeviceName = device.DeviceName }), CancellationToken.None);
            var server = _client.StartServer();

            // Naming the Document schema type shares that type with the server, which should give
            // the timeline a private change log.
            _client.UseServer(server, ChangeLogSchemas.Document.Type.Name);
            var shared = await WaitForAsync(timelines, t => t.PrivateChangeLog != null);
            // Pointing at the server again without a type stops the sharing.
            _client.UseServer(server);
            var unshared = await WaitForAsync(timelines, t => t.PrivateChangeLog == null);

            // WaitForAsync gives up after 10 seconds without failing, so these checks are what
            // fail when the change never comes.
            Assert.NotNull(shared.PrivateChangeLog);
            Assert.Null(unshared.PrivateChangeLog);
        }

        /// <summary>
        /// The timeline once it is as asked, or as it is after 10 seconds.
        /// </summary>
        private static async Task<Timeline> WaitForAsync(ITimelineService timelines, Func<Timeline, bool> isAsAsked)
        {
            // The timeline is read before each 100 ms wait, so it is read at most 101 times.
            for (var wait = 0; ; wait += 100)
            {
                var timeline = await timelines.GetTimelineAsync("device-documents", CancellationToken.None);
                if (isAsAsked(timeline) || wait >= 10000)
                    return timeline;
                await Task.Delay(100);
            }
        }
    }
}
