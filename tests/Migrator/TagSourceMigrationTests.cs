using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Newtonsoft.Json.Linq;
using Shared.Storage.DocumentDb;
using Tests.Storage;
using Xunit;

namespace Tests.Migrator
{
    public class TagSourceMigrationTests
    {
        [Fact]
        public async Task Tag_sources_are_saved_without_duplicates_and_their_caches_under_the_new_ids()
        {
            var path = OldDatabase.Create();
            // Here the password is quoted inside the connection string.
            using (var connection = new SqlCeConnection($"Data Source={path};Password=\"{OldDatabase.Password}\""))
            {
                connection.Open();
                // This adds a second active-tag source with id 5, giving the duplicate check a row
                // to drop.
                new SqlCeCommand("INSERT INTO [TagSourceInstanceDocument] VALUES (5, 'ActiveTag', '{}', 1, '2024-03-05 08:00:00', '5')", connection).ExecuteNonQuery();
            }
            var reader = new SourceDatabaseReader(path, OldDatabase.Password);

            using (var host = await StorageHost.StartAsync())
            {
                var documentDatabase = host.Container.Resolve<DocumentDatabase>();
                var instances = new TagSourceInstanceDatabase(documentDatabase);
                var lists = new TagCombinationListDatabase(documentDatabase);
                // This maps old tag source ids to new ones, and it must be filled before the
                // caches are created, which look their sources up in it.
                var ids = new Dictionary<int, int>();
                foreach (var tuple in TagSourceHelper.CreateTagSourceInstanceDocuments(reader, new MigrationInfo(), CancellationToken.None))
                    ids.Add(tuple.Item1, (await instances.SaveAsync(tuple.Item2, CancellationToken.None)).TagSourceInstanceId);
                foreach (var list in TagSourceHelper.CreateTagSourceInstanceCacheDocuments(reader, ids, CancellationToken.None))
                    await lists.SaveTagCombinationListAsync(list, CancellationToken.None);

                // The second active-tag source (id 5) is a duplicate.
                Assert.Equal(new[] { 1, 2, 3, 4 }, ids.Keys);
                var saved = await documentDatabase.GetAsync<TagSourceInstanceDocument>(DocumentQuery.All, CancellationToken.None);
                // The saved documents follow the order of the source ids.
                Assert.Equal(new[] { "FreshBooks", "ActiveTag", "PinnedTag", "ServerTags" }, saved.Select(s => s.ServiceProviderId));
                var freshBooks = JObject.FromObject(saved[0].Settings);
                Assert.Equal("2024-03-05_42", (string)freshBooks["documents"][0]["index"]);
                Assert.Equal(new[] { "1001", "1002" }, freshBooks["documents"][0]["pluginOwnedTimeEntryIds"].Values<string>());
                Assert.Equal("Website", (string)freshBooks["projectModelItems"][0]["projectName"]);
                // The server id must serialize as an empty string, not null.
                Assert.Equal("", (string)JObject.FromObject(saved[3].Settings)["serverId"]);

                var cache = Assert.Single(await documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All, CancellationToken.None));
                // The cache list takes the new id of source 1.
                Assert.Equal(ids[1], cache.TagCombinationListId);
                // Only combinations that have notes are compared.
                Assert.Equal(new[] { "Design" }, cache.TagCombinations.Select(c => c.Notes).Where(n => n != null));
                Assert.Equal("TagSourceTagCombinationList", await TargetStore.DocumentTypeOfAsync(host, "Design"));
            }
        }
    }
}
