using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Http;
using Finkit.ManicTime.Shared.Screenshots.Storage.Store;
using Finkit.ManicTime.Shared.SystemInformation;
using ManicTime.Client;
using ManicTime.Client.Screenshots.Storage;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerStatus;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using Newtonsoft.Json;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using SyncServer;
using Tests.Storage;
using Xunit;

namespace Tests.Client
{
    /// <summary>
    /// The synchronization behind the licence gate, called directly, against the stand-in server.
    /// </summary>
    [Collection("Client")]
    public class ServerSynchronizationTests
    {
        /// <summary>
        /// Schema name of the applications timeline, passed to UseServer as the shared type.
        /// </summary>
        private static readonly string Applications = ChangeLogSchemas.Application.Type.Name;

        private readonly ClientHostFixture _client;

        public ServerSynchronizationTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task A_device_timeline_with_activities_reaches_the_server_and_another_client_gets_it_back_as_a_replica_with_the_same_activities()
        {
            // The fixture and its database are shared by the collection, so each test uses its own
            // timeline key.
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-apps");

            await SynchronizeAsync(_client);
            // A second client with its own folder and database. It is stopped and removed when the
            // using block ends.
            using (var other = new ClientHostFixture())
            {
                // Without the server and the applications type in its settings, the second client
                // would fetch no replica.
                other.UseServer(server, Applications);
                await SynchronizeAsync(other);
                var replica = await other.Resolve<ITimelineService>().GetTimelineAsync("sync-apps", CancellationToken.None);

                Assert.NotNull(replica.PrivateChangeLog);
                // The replica keeps the environment of the device that owns the timeline.
                Assert.Equal((await GetDeviceAsync(_client)).EnvironmentId, replica.EnvironmentId);
                Assert.Equal(await DescribeChangesAsync(_client, "sync-apps"), await DescribeChangesAsync(other, "sync-apps"));
                Assert.Equal(3, (await DescribeChangesAsync(other, "sync-apps")).Length);
            }
        }

        [Fact]
        public async Task A_change_made_on_the_server_comes_back_to_the_device_timeline()
        {
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-server-change");
            await SynchronizeAsync(_client);

            var change = await AddChangeOnServerAsync(server, "sync-server-change");
            await SynchronizeAsync(_client);

            var timeline = await _client.Resolve<ITimelineService>().GetTimelineAsync("sync-server-change", CancellationToken.None);
            Assert.Equal(change.ChangeId, timeline.PublicChangeLog.CommitedRange.To);
            // After the sync nothing is left pending in the private log.
            Assert.Null(timeline.PrivateChangeLog.CommitedRange);
        }

        [Fact]
        public async Task A_timeline_deleted_on_one_side_is_deleted_on_the_other()
        {
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-deleted-here");
            // The header makes the server record this timeline as another device's, so the client
            // receives it as a replica.
            var otherDevice = new[] { new KeyValuePair<string, string>(ServerHttpHeaders.ClientEnvironmentIdHeader, "other-device") };
            using (var httpClient = _client.Resolve<ServerHttpClientFactory>().CreateHttpClient(server.Url, NoCredentials.Value, otherDevice))
                await httpClient.PublishTimelineAsync("sync-deleted-there", "Applications", V3TimelineSchemaResource.Create(ChangeLogSchemas.Application.Type), null, false, CancellationToken.None);
            await SynchronizeAsync(_client);
            var timelines = _client.Resolve<ITimelineService>();
            var replica = await timelines.GetTimelineAsync("sync-deleted-there", CancellationToken.None);

            // One side is deleted locally and the other on the server. A single sync must carry
            // both deletions across.
            await timelines.DeleteTimelineAsync("sync-deleted-here", "Test", new SystemEnvironment { EnvironmentId = (await GetDeviceAsync(_client)).EnvironmentId }, CancellationToken.None);
            using (var httpClient = _client.CreateHttpClient(server))
                await httpClient.DeleteTimelineAsync("sync-deleted-there", CancellationToken.None);
            await SynchronizeAsync(_client);

            Assert.Equal("other-device", replica.EnvironmentId);
            Assert.Null(await timelines.GetTimelineAsync("sync-deleted-there", CancellationToken.None));
            using (var httpClient = _client.CreateHttpClient(server))
                Assert.Null((await httpClient.GetTimelineAsync("sync-deleted-here", CancellationToken.None)).Resource);
        }

        [Fact]
        public async Task Changes_sent_after_a_change_that_is_no_longer_the_servers_last_are_merged_with_the_servers_and_sent_again()
        {
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-conflict");
            await SynchronizeAsync(_client);
            // This change is made after the first sync, so it is still private when the conflict
            // is forced below.
            var privateChange = (await AddActivityAsync(_client, "sync-conflict", "late.txt")).PrivateChangeLog.CommitedRange.To;
            var factory = _client.Resolve<TimelineSynchronizationFactory>();
            // The progress callback can run more than once, and the ?? adds only one server
            // change. It is synchronous, so the add is waited on with Result.
            var serverChange = (Change)null;

            // The server moves on after the states are read and before the private change is sent.
            await _client.Resolve<TimelineSynchronizationService>().SynchronizeAsync(
                factory.CreateRemoteDatabase(_client.Resolve<GlobalAppSettings>().GetSnapshot().GetServer()),
                factory.CreateLocalDatabase(),
                factory.CreateStateHandler("sync-conflict", (await GetDeviceAsync(_client)).EnvironmentId),
                TimelineSynchronizationDirection.Both,
                100,
                false,
                null,
                () => true,
                progress => serverChange = serverChange ?? AddChangeOnServerAsync(server, "sync-conflict").Result,
                CancellationToken.None);

            var timeline = await _client.Resolve<ITimelineService>().GetTimelineAsync("sync-conflict", CancellationToken.None);
            var changes = await DescribeChangesAsync(_client, "sync-conflict");
            Assert.Null(timeline.PrivateChangeLog.CommitedRange);
            // The local activity is merged after the server's change and sent again. If the server
            // change has sequence 5, the resent one has 6.
            Assert.Equal(serverChange.ChangeId.Sequence + 1, timeline.PublicChangeLog.CommitedRange.To.Sequence);
            // Second to last is the server's change and last is the resent late.txt activity.
            Assert.StartsWith(serverChange.ChangeId.Format() + " ", changes[changes.Length - 2]);
            Assert.Contains("late.txt", changes.Last());
            // The resent change gets a new id, not the one it had in the private log.
            Assert.NotEqual(privateChange, timeline.PublicChangeLog.CommitedRange.To);
            using (var httpClient = _client.CreateHttpClient(server))
                Assert.Equal(timeline.PublicChangeLog.CommitedRange.To.Format(), (await httpClient.GetTimelineAsync("sync-conflict", CancellationToken.None)).Resource.LastChangeId);
        }

        [Fact]
        public async Task Screenshots_in_the_local_storage_are_uploaded_once_in_sequence_and_deleted_after_when_the_settings_say_so()
        {
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-screenshots");
            var settings = _client.Resolve<GlobalAppSettings>();
            // Turns on screenshot publishing for this server while it still shares applications.
            settings.AddSource(new MemorySettingsSource(new DynamicSettings().Set(DynamicSettingKeys.TagSource_Migration_AssignedByUserVersion,
                new { Id = "stand-in", Url = server.Url, PublishScreenshots = true, Timelines = new[] { new { SchemaName = Applications } } })));
            // These two are captured before deletion is turned on, so they must survive both
            // syncs.
            var kept = new[] { await CaptureAsync(), await CaptureAsync() };

            await SynchronizeAsync(_client);
            // Only screenshots uploaded from now on are deleted after the sync.
            settings.AddSource(new MemorySettingsSource(new DynamicSettings().Set("screenshots.deleteAfterSynchronization", true)));
            var deleted = await CaptureAsync();
            await SynchronizeAsync(_client);

            var uploads = server.Requests.Where(r => r.StartsWith("POST /screenshots/")).Select(r => HttpUtility.ParseQueryString(r.Substring(r.IndexOf('?'))));
            // Three uploads across two syncs show the first two were not sent again. The numbers
            // start at 1 only because no other test increments this device's sequence.
            Assert.Equal(new[] { "1", "2", "3" }, uploads.Select(u => u["sequence"]));
            Assert.Equal(new[] { "640" }, uploads.Select(u => u["width"]).Distinct());
            Assert.All(kept, path => Assert.True(File.Exists(path)));
            Assert.False(File.Exists(deleted));
        }

        [Fact]
        public async Task The_server_status_cache_keeps_a_timeline_types_status_when_the_server_stops_sharing_it_without_a_licence()
        {
            var server = _client.StartServer();
            await CreateSharedDeviceTimelineAsync(_client, server, "sync-status");
            var cache = _client.Resolve<ServerStatusCache>();
            // Built from the same server Id that UseServer writes, the Timeline entity type and
            // the schema name.
            var statusKey = ServerSynchronizationHelper.GetSynchronizationEntityKey("stand-in", SynchronizationEntityType.Timeline, Applications);
            // Started before the sync so its status messages are recorded. It is stopped in
            // finally whatever the assertions do.
            cache.Start();
            try
            {
                await SynchronizeAsync(_client);
                var status = cache.LastStatusMessages[statusKey].ChangeType;
                // No timeline types: the server no longer shares applications, and the status
                // recorded before must stay.
                _client.UseServer(server);

                Assert.Equal(SynchronizationStatusChangeType.Completed, status);
                Assert.True(cache.LastStatusMessages.ContainsKey(statusKey));
            }
            finally
            {
                cache.Stop();
            }
        }

        /// <summary>
        /// The capture side: the next sequence of this device's capture state, and the screenshot
        /// file of today's folder that carries it.
        /// </summary>
        private async Task<string> CaptureAsync()
        {
            var device = await GetDeviceAsync(_client);
            var sequence = (await _client.Resolve<ScreenshotCaptureStateDatabase>().IncrementSequenceAsync(null, device.EnvironmentId, CancellationToken.None)).Sequence;
            var folder = _client.Resolve<ScreenshotDirectoryBuilder>().BuildCaptureLevelDirectory(null, device.EnvironmentId, DateTime.Today).Path;
            Directory.CreateDirectory(folder);
            // Sequence 3 gives "09-00-03_3_640x480.jpg" in today's capture folder.
            var path = Path.Combine(folder, $"09-00-0{sequence}_{sequence}_640x480.jpg");
            File.WriteAllBytes(path, new byte[] { 0xFF, 0xD8, 0xFF, (byte)sequence });
            return path;
        }

        /// <summary>
        /// An applications timeline of this device with a group and an activity, made a replica
        /// when the server is set to share applications, and then given another activity.
        /// </summary>
        internal static async Task CreateSharedDeviceTimelineAsync(ClientHostFixture client, Server server, string timelineKey)
        {
            var device = await GetDeviceAsync(client);
            var environment = new SystemEnvironment { EnvironmentId = device.EnvironmentId, DeviceName = device.DeviceName };
            var timelines = client.Resolve<ITimelineService>();
            // Created as a local master; CheckTimelinesAsync below turns it into a replica.
            var timeline = await timelines.CreateTimelineAsync(CreateTimeline.ClientMaster(timelineKey, 0, "Applications", ChangeLogSchemas.Application, null, environment), CancellationToken.None);
            // Group entity 1, which every activity names as its groupId.
            await timelines.AddChangesAsync(timeline, new[] { Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Group, 1, TimelineStorageTests.Values("key", "editor", "name", "Editor")) }, null, environment, true, CancellationToken.None);
            await AddActivityAsync(client, timelineKey, "todo.txt");
            client.UseServer(server, Applications);
            // One activity is added before the switch to a replica and one after, so the sync has
            // changes from both states.
            await client.Resolve<TimelineMasterAndReplicaChanger>().CheckTimelinesAsync(CancellationToken.None);
            await AddActivityAsync(client, timelineKey, "notes.txt");
        }

        private static async Task<Timeline> AddActivityAsync(ClientHostFixture client, string timelineKey, string name)
        {
            var device = await GetDeviceAsync(client);
            var timelines = client.Resolve<ITimelineService>();
            var timeline = await timelines.GetTimelineAsync(timelineKey, CancellationToken.None);
            // Each activity takes the next change id and the next entity id after the timeline's
            // current last ones.
            return await timelines.AddChangesAsync(timeline, new[] { Activity(timeline.GetLastChangeId().Next(), timeline.EntityId + 1, name) }, null, new SystemEnvironment { EnvironmentId = device.EnvironmentId }, true, CancellationToken.None);
        }

        private static Change Activity(RandomSequence changeId, int entityId, string name)
        {
            // The minute is the entity id, so each activity has its own minute. Entity 2 runs from
            // 09:02 to 09:03 at +01:00. An entity id above 59 throws here.
            var start = new DateTimeOffset(2026, 3, 2, 9, entityId, 0, TimeSpan.FromHours(1));
            return Change.CreateNew(changeId, EntityTypes.Activity, entityId, TimelineStorageTests.Values("groupId", 1, "name", name)
                .AddOrReplaceWith(new EntityValues(new[] { ActivityTimeInterval.CreateValidOrNull(start, start.AddMinutes(1)).CreateFieldValue() })));
        }

        /// <summary>
        /// Adds an activity to the server's copy of the timeline after its last change.
        /// </summary>
        private async Task<Change> AddChangeOnServerAsync(Server server, string timelineKey)
        {
            using (var httpClient = _client.CreateHttpClient(server))
            {
                var timeline = (await httpClient.GetTimelineAsync(timelineKey, CancellationToken.None)).Resource;
                // Entity 50 is fixed, well clear of the few ids the local activities use.
                var change = Activity(RandomSequence.Parse(timeline.LastChangeId).Next(), 50, "from-server.txt");
                // Sent against the last change and home environment just read from the server.
                await httpClient.SendChangesAsync(timelineKey, new V3ChangesPostRequestResource
                {
                    Schema = timeline.Schema,
                    ExpectedEnvironmentId = timeline.HomeEnvironment.EnvironmentId,
                    ExpectedLastChangeId = timeline.LastChangeId,
                    Changes = new[] { V3ChangeResource.Create(change) }
                }, CancellationToken.None);
                return change;
            }
        }

        private static Task SynchronizeAsync(ClientHostFixture client)
        {
            return client.Resolve<ServerSynchronizationService>().SynchronizeAsync(() => client.Resolve<GlobalAppSettings>().GetSnapshot().GetServer());
        }

        private static Task<DeviceInfo> GetDeviceAsync(ClientHostFixture client)
        {
            return client.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(CancellationToken.None);
        }

        private static async Task<string[]> DescribeChangesAsync(ClientHostFixture client, string timelineKey)
        {
            var changes = await client.Resolve<ITimelineService>().GetNewChangesAsync(timelineKey, null, 100, CancellationToken.None);
            // Change id, type, entity and values JSON, so two timelines compare equal only when
            // their changes match exactly.
            return changes.Changes.Select(c => c.ChangeId.Format() + " " + c.ChangeType + " " + c.EntityType + " " + c.EntityId + " " + JsonConvert.SerializeObject(c.NewValues)).ToArray();
        }
    }
}
