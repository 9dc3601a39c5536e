using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests.Storage
{
    public class DatabaseInitializationTests
    {
        /// <summary>
        /// Runs one statement on the core database file in the host's folder over its own
        /// connection and returns the first column of the first row. Tests call it only on a
        /// stopped host.
        /// </summary>
        private static object Sql(StorageHost host, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(host.Folder, "ManicTimeCore.db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Starting and then stopping leaves a database at the latest versions in the folder and no
        /// container open, so a test can edit the file directly before starting again.
        /// </summary>
        private static async Task<StorageHost> StartStoppedAsync()
        {
            var host = await StorageHost.StartAsync();
            host.Stop();
            return host;
        }

        [Fact]
        public async Task A_new_database_is_created_at_the_latest_versions()
        {
            using (var host = await StartStoppedAsync())
            {
                Assert.Equal(1L, Sql(host, "select count(*) from Registry where RegistryKey = 'Database/Document/Version/1.0.8.0'"));
                Assert.Equal(1L, Sql(host, "select count(*) from Registry where RegistryKey = 'Database/Sequence/Version/1.0.0.0'"));
                // After a clean stop, no registry key ending in /Lock may remain.
                Assert.Equal(0L, Sql(host, "select count(*) from Registry where RegistryKey like '%/Lock'"));
            }
        }

        [Fact]
        public async Task An_older_database_is_upgraded_in_a_copy_that_replaces_it()
        {
            using (var host = await StartStoppedAsync())
            {
                Sql(host, "delete from Registry where RegistryKey in ('Database/Document/Version/1.0.5.0', 'Database/Document/Version/1.0.6.0', 'Database/Document/Version/1.0.7.0', 'Database/Document/Version/1.0.8.0');" +
                          "update Registry set Value = replace(Value, '1.0.8.0', '1.0.4.0') where RegistryKey = 'Database/Document/LastUse';" +
                          "insert into Document(Id, DocumentType, Timestamp, Content) values ('g', 'StatisticsGroup', '1,1', '{\"statisticsGroupType\":5}')");

                (await StorageHost.StartAsync(folder: host.Folder)).Stop();

                Assert.Equal(0L, Sql(host, "select count(*) from Document where DocumentType = 'StatisticsGroup'"));
                Assert.Equal(1L, Sql(host, "select count(*) from Registry where RegistryKey = 'Database/Document/Version/1.0.8.0'"));
                // The upgrade leaves exactly one .Backup file in the Temp folder.
                Assert.Single(Directory.GetFiles(Path.Combine(host.Folder, "Temp"), "*.Backup"));
            }
        }

        [Fact]
        public async Task A_lock_left_by_a_process_that_is_gone_is_taken_over()
        {
            using (var host = await StartStoppedAsync())
            {
                // The lock row names process id 1 with the name "gone". The test passes only if
                // the second start succeeds despite that row.
                Sql(host, "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values ('Database/Document/Lock', '{\"ProcessId\":1,\"ProcessName\":\"gone\"}', '1,1', '2020-01-01')");

                (await StorageHost.StartAsync(folder: host.Folder)).Stop();
            }
        }

        [Fact]
        public async Task A_database_of_a_newer_major_version_is_refused()
        {
            using (var host = await StartStoppedAsync())
            {
                // A version row with major version 2 must make the start fail. StartAsync turns
                // any non-Success result into InvalidOperationException.
                Sql(host, "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values ('Database/Document/Version/2.0.0.0', null, '1,1', '2030-01-01')");

                await Assert.ThrowsAsync<InvalidOperationException>(() => StorageHost.StartAsync(folder: host.Folder));
            }
        }
    }
}
