using System;
using System.Linq;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Xunit;

namespace Tests.Migrator
{
    public class ServerAndSettingsMigrationTests
    {
        [Fact]
        public void Servers_get_new_ids_the_tag_server_is_the_active_one_and_passwords_are_protected()
        {
            var migrationInfo = new MigrationInfo();
            var store = new ProtectedSettingsStore();

            var (activeServerId, servers) = ServerMigration.MigrateServers(new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password), store, migrationInfo, CancellationToken.None);

            // Server 2 comes second and does not sync tags, server 1 does.
            Assert.Equal(1, activeServerId);
            Assert.Equal(new[] { "https://sync.example.com", "https://backup.example.com" }, servers.Select(s => s.Url));
            // New ids come from the map filled during the call. The order follows source ids 1 and
            // 2.
            Assert.Equal(servers.Select(s => s.Id), new[] { migrationInfo.SourceServerIdToTargetServerIdMap[1], migrationInfo.SourceServerIdToTargetServerIdMap[2] });
            Assert.NotEqual(servers[0].Id, servers[1].Id);
            // Passwords are stored protected. The same store decrypts them back to the old values.
            Assert.NotEqual("secret", servers[0].Password);
            Assert.Equal(new[] { "secret", "backup-secret" }, servers.Select(s => store.Decrypt(s.Password)));
            Assert.Equal("Unknown", servers[0].ApproveTagsType);
        }

        [Fact]
        public void Pinned_tags_keep_their_order_and_billable_ones_get_the_billable_label()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password);

            var pinned = PinnedTagMapper.MapPinnedTags(reader, CancellationToken.None);
            var shortcut = TagShortcutMapper.MapTagShortcuts(reader, CancellationToken.None).Single();

            // A billable pinned tag gets "#billable" added, while the shortcut below gets
            // "Billable".
            Assert.Equal(new[] { "Project A", "#billable" }, pinned[0].Tags);
            Assert.Equal(new[] { "Meeting" }, pinned[1].Tags);
            Assert.Equal(new[] { "Report", null }, pinned.Select(p => p.Notes));
            // PinIndex follows the source order from 0.
            Assert.Equal(new[] { 0, 1 }, pinned.Select(p => p.PinIndex));
            Assert.Equal(new[] { "Project A", "Billable" }, shortcut.Tags);
            Assert.Equal('r', shortcut.Key);
        }
    }
}
