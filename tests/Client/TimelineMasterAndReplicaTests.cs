using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Synchronization;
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
        public async Task A_device_timeline_is_a_replica_while_the_server_shares_its_type_and_a_master_again_after()
        {
            var device = await _client.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(CancellationToken.None);
            var timelines = _client.Resolve<ITimelineService>();
            var changer = _client.Resolve<TimelineMasterAndReplicaChanger>();
            await timelines.CreateTimelineAsync(CreateTimeline.ClientMaster("device-documents", 1, "Documents", ChangeLogSchemas.Document, null,
                new SystemEnvironment { EnvironmentId = device.EnvironmentId, DeviceName = device.DeviceName }), CancellationToken.None);
            var server = _client.StartServer();

            _client.UseServer(server, ChangeLogSchemas.Document.Type.Name);
            await changer.CheckTimelinesAsync(CancellationToken.None);
            var shared = await timelines.GetTimelineAsync("device-documents", CancellationToken.None);
            _client.UseServer(server);
            await changer.CheckTimelinesAsync(CancellationToken.None);
            var unshared = await timelines.GetTimelineAsync("device-documents", CancellationToken.None);

            Assert.NotNull(shared.PrivateChangeLog);
            Assert.Null(unshared.PrivateChangeLog);
        }
    }
}
