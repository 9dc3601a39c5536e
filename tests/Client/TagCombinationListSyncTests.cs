using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Licensing;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using Xunit;

namespace Tests.Client
{
    [Collection("Client")]
    public class TagCombinationListSyncTests
    {
        private readonly ClientHostFixture _client;

        public TagCombinationListSyncTests(ClientHostFixture client)
        {
            _client = client;
        }

        [Fact]
        public async Task The_servers_tag_list_is_saved_and_kept_when_the_server_answers_not_modified()
        {
            // The list is published before the client is pointed at the server, so the first run
            // finds it already there.
            var server = _client.StartServer();
            using (var httpClient = _client.CreateHttpClient(server))
                await httpClient.PublishTagCombinationListAsync(new[] { "Project A, Meeting", "Project B" }, CancellationToken.None);
            _client.UseServer(server);
            var synchronization = _client.Resolve<ServerTagCombinationListSynchronizationService>();
            var database = _client.Resolve<ITagCombinationListDatabase>();
            var statuses = new List<ServerTagCombinationListSynchronizationStatusChangeType>();

            // The subscription ends before the status check below, so events raised after the
            // block are not counted.
            using (_client.Resolve<IObservable<ServerTagCombinationListSynchronizationStatusChanged>>().Subscribe(s => statuses.Add(s.ChangeType)))
            {
                await synchronization.SynchronizeAsync();
                var saved = await database.GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, CancellationToken.None);
                // A run that has just ended is handed out until its end is noted, so it is asked
                // again until a second run has started.
                for (var i = 0; statuses.Count < 4 && i < 100; i++)
                {
                    await Task.Delay(10);
                    await synchronization.SynchronizeAsync();
                }
                var kept = await database.GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, CancellationToken.None);

                // Tags within a combination are split at the comma and trimmed: "Project A,
                // Meeting" is saved as the tags Project A and Meeting.
                Assert.Equal(new[] { "Project A|Meeting", "Project B" }, saved.TagCombinations.Select(c => string.Join("|", c.Tags)));
                Assert.Equal("\"1\"", saved.CacheTimestamp);
                // The second run is answered not modified, so the saved list, and its Timestamp,
                // stays as the first run wrote it.
                Assert.Equal(saved.Timestamp, kept.Timestamp);
                Assert.Equal("\"1\"", Assert.Single(_client.Resolve<TagCombinationListCache>().TagCombinationLists).CacheTimestamp);
            }
            Assert.Equal(new[] { "Started", "Completed", "Started", "Completed" }, statuses.Select(s => s.ToString()));
            // One GET per run. The extra calls that are handed the already ended run send no
            // request.
            Assert.Equal(2, server.Requests.Count(r => r == "GET /tagcombinationlist"));
        }

        [Fact]
        public async Task Without_a_licence_the_scheduler_leaves_the_tag_list_alone()
        {
            var server = _client.StartServer();
            _client.UseServer(server);
            var scheduler = _client.Resolve<ServerTagCombinationListSynchronizationScheduler>();

            // onlyIfStarted: false asks for a run even though the scheduler was never started.
            // Without a licence it still sends nothing.
            await scheduler.SynchronizeNowAsync(onlyIfStarted: false);
            scheduler.Schedule(TimeSpan.FromMilliseconds(1));
            // Leaves the 1 ms schedule time to fire before the requests are checked.
            await Task.Delay(200);

            // The fixture's licence does not support all features. That is the reason no request
            // is expected.
            Assert.False(License.Current.SupportsAllFeatures());
            Assert.Empty(server.Requests);
        }
    }
}
