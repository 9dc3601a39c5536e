using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests.Storage.Reporting
{
    public class ActivityReportUpgradeTests
    {
        private const string Settings = "{\"activityReport\": {\"enabled\": true}}";

        private static object Sql(StorageHost host, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + Path.Combine(host.Folder, "ManicTimeReports.db")))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// CallerFilePath gives this source file's path, so the data folder is found from the
        /// source tree: two folders up from Reporting, then "data".
        /// </summary>
        private static string DataFile(string name, [CallerFilePath] string sourceFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(sourceFile), "..", "..", "data", name);
        }

        [Fact]
        public async Task An_activity_report_database_of_version_2_0_is_upgraded_to_2_4()
        {
            using (var host = await StorageHost.StartAsync(Settings))
            {
                // The host is stopped first, so the 2.0 script runs on a database no container has
                // open. The next start then performs the upgrade.
                host.Stop();
                Sql(host, File.ReadAllText(DataFile("ActivityReport-2.0.sql")));

                (await StorageHost.StartAsync(Settings, host.Folder)).Stop();

                Assert.Equal(1L, Sql(host, "select count(*) from Registry where RegistryKey = 'Database/ActivityReport/Version/2.4.0.0'"));
                // UpperKey must be filled with the upper-case form of the key, "Client A" giving
                // "CLIENT A".
                Assert.Equal("CLIENT A", Sql(host, "select UpperKey from Ar_CommonGroupList where [Key] = 'Client A'"));
                Assert.Equal("{\"name\":\"Client A\"}", Sql(host, "select Other from Ar_Group"));
                Assert.Equal(4L, Sql(host, "select count(*) from Ar_ActivityByHour where ActivityId = 1"));
            }
        }
    }
}
