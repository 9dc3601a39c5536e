using System;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using SyncServer;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// A client of its own, so that it can be stopped; it runs beside the shared client's tests.
    /// </summary>
    public class ServerSynchronizationLicenceTests
    {
        [Fact]
        public async Task Without_a_licence_neither_the_scheduler_nor_the_last_sync_at_stop_calls_the_server()
        {
            Server server;
            using (var client = new ClientHostFixture())
            {
                server = client.StartServer();
                await ServerSynchronizationTests.CreateSharedDeviceTimelineAsync(client, server, "unlicensed");

                // The scheduler's first run is due 5 seconds after the start.
                await Task.Delay(TimeSpan.FromSeconds(6));
                Assert.Empty(server.Requests);
            }

            Assert.Empty(server.Requests);
        }
    }
}
