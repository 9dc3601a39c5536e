using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.AppSettings;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sqlite;
using Shared.Storage.Sqlite.DocumentDb;
using Shared.Storage.Sqlite.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Storage
{
    public class TimelineStorageTests
    {
        private static readonly SystemEnvironment Environment = new SystemEnvironment { EnvironmentId = "env-1", DeviceName = "pc" };

        /// <summary>
        /// Creates group 1 "notepad" and activity 2 referencing it, using consecutive change ids.
        /// </summary>
        internal static async Task<Timeline> CreateApplicationTimelineAsync(ITimelineService service, string key = "apps")
        {
            var timeline = await service.CreateTimelineAsync(CreateTimeline.ClientMaster(key, 1, "Applications", ChangeLogSchemas.Application, null, Environment), CancellationToken.None);
            var first = RandomSequence.Zero.Next();
            return await service.AddChangesAsync(timeline, new[]
            {
                Change.CreateNew(first, EntityTypes.Group, 1, Values("key", "notepad", "name", "Notepad")),
                Change.CreateNew(first.Next(), EntityTypes.Activity, 2, Values("groupId", 1, "name", "todo.txt")),
            }, null, Environment, true, CancellationToken.None);
        }

        /// <summary>
        /// Arguments alternate name and value. Names must be strings or the cast throws, and an odd
        /// last item is dropped because the pair count is Length / 2.
        /// </summary>
        internal static EntityValues Values(params object[] namesAndValues)
        {
            return new EntityValues(Enumerable.Range(0, namesAndValues.Length / 2)
                .Select(i => new KeyValuePair<string, object>((string)namesAndValues[2 * i], namesAndValues[2 * i + 1])));
        }

        [Fact]
        public async Task Changes_added_to_a_timeline_are_read_back()
        {
            using (var host = await StorageHost.StartAsync())
            {
                var service = host.Container.Resolve<ITimelineService>();
                await CreateApplicationTimelineAsync(service);

                var changes = (await service.GetChangesAsync("apps", 1, 2, 10, CancellationToken.None)).Changes;

                Assert.Equal(new[] { EntityTypes.Group, EntityTypes.Activity }, changes.Select(c => c.EntityType));
                Assert.Equal("todo.txt", changes[1].NewValues.GetValue<string>("name"));
                Assert.Equal("apps", Assert.Single(await service.GetTimelinesAsync(CancellationToken.None)).TimelineKey);
            }
        }

        [Fact]
        public async Task The_entity_key_index_finds_an_entity_by_its_key()
        {
            using (var host = await StorageHost.StartAsync(addServices: r => r.Add<TimelineIndexStartupService>()))
            {
                var service = host.Container.Resolve<ITimelineService>();
                var timeline = await CreateApplicationTimelineAsync(service);
                // The index update is scheduled explicitly. The lookup then finds notepad as
                // entity 1 and returns null for an unknown key.
                host.Container.Resolve<ChangeLogIndexUpdateScheduler>().Schedule(ChangeLogEntityKeyIndex.Name, timeline.PublicChangeLogKey, ChangeLogType.Public, timeline.TimelineKey, timeline.Schema, false);

                Assert.Equal(1, await service.GetEntityIdByEntityKeyAsync("apps", EntityTypes.Group, "notepad", CancellationToken.None));
                Assert.Null(await service.GetEntityIdByEntityKeyAsync("apps", EntityTypes.Group, "calc", CancellationToken.None));
            }
        }

        [Fact]
        public async Task Settings_are_saved_as_documents_and_read_back()
        {
            using (var host = await StorageHost.StartAsync())
            {
                await host.Container.Resolve<SettingsDatabase>().UpdateAsync(new DynamicSettings().Set("tracking.enabled", true), CancellationToken.None);
                // The host is stopped and the folder reopened, so the setting must be read back
                // from the database file.
                host.Stop();

                using (var reopened = await StorageHost.StartAsync(folder: host.Folder))
                    Assert.True((await reopened.Container.Resolve<SettingsDatabase>().GetAsync(CancellationToken.None)).Get<bool>("tracking.enabled"));
            }
        }

        [Fact]
        public async Task A_sequence_hands_out_consecutive_blocks()
        {
            using (var host = await StorageHost.StartAsync())
            {
                var connectionInfo = host.Container.Resolve<SqliteDocumentDatabaseConnectionInfoProvider>().ConnectionInfo;
                var database = ((ISqlDatabaseProvider)host.Container.Resolve<SqliteSqlDatabaseProvider>()).GetDatabase(connectionInfo);
                var sequence = host.Container.Resolve<SqliteSequence>();
                // Blocks of 5: the first call reserves 1 to 5 and returns 1, the second reserves 6
                // to 10 and returns 6, leaving the current value at 10.
                using (var transaction = await database.StartTransactionAsync(CancellationToken.None))
                {
                    Assert.Equal(1, await sequence.GetNextValueAsync(transaction, "test", 5, false, CancellationToken.None));
                    Assert.Equal(6, await sequence.GetNextValueAsync(transaction, "test", 5, false, CancellationToken.None));
                    Assert.Equal(10, await sequence.GetCurrentValueAsync(transaction, "test", CancellationToken.None));
                }
            }
        }
    }
}
