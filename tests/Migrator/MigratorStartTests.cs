/*
 * End-to-end tests that run the migrator process on a sample old database and check its exit code,
 * messages and files, then open the migrated store to read activity changes. Execute alters the
 * old database before a run to set up each case. ActivitiesAsync first checks that the change log
 * has no gaps and then reads back one timeline's activity changes.
 */
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Migrator
{
    public class MigratorStartTests
    {
        /// <summary>
        /// Opens the old database with its password and runs one statement, so the sample is
        /// changed before the migrator sees it.
        /// </summary>
        private static void Execute(string oldDatabase, string sql)
        {
            using (var connection = new SqlCeConnection($"Data Source={oldDatabase};Password=\"{OldDatabase.Password}\""))
            {
                connection.Open();
                new SqlCeCommand(sql, connection).ExecuteNonQuery();
            }
        }

        private static async Task<Change[]> ActivitiesAsync(string folder, string timelineName)
        {
            using (var store = MigratedSample.Open(folder))
            {
                var timelines = store.Container.Resolve<ITimelineService>();
                var timeline = (await timelines.GetTimelinesAsync(CancellationToken.None)).Single(t => t.Name == timelineName);
                var changes = (await timelines.GetChangesAsync(timeline.TimelineKey, 1, int.MaxValue, 100000, CancellationToken.None)).Changes;
                // Change sequences must run 1, 2, 3 and so on with no gap, checked before
                // activities are filtered out.
                Assert.Equal(Enumerable.Range(1, changes.Length), changes.Select(c => c.ChangeId.Sequence));
                return changes.Where(c => c.EntityType == EntityTypes.Activity).ToArray();
            }
        }

        [Fact]
        public void A_missing_old_database_ends_the_run_with_an_error()
        {
            // Nothing is created in this folder, so the default old database file is missing.
            var folder = Path.Combine(Path.GetTempPath(), "migrator-tests", "missing");

            var run = MigratorProcess.Run(folder);

            Assert.Equal(1, run.ExitCode);
            Assert.Equal("File does not exist: " + Path.Combine(folder, "ManicTime.sdf") + ". Exiting.", run.Messages.Single());
        }

        [Fact]
        public void A_ui_path_that_is_not_the_config_path_ends_the_run_before_it_starts()
        {
            var folder = Path.GetDirectoryName(OldDatabase.Create());

            var run = MigratorProcess.Run(folder, "ExecutableUiFilePath=/opt/ui");

            // Only the locking line is printed; the old database stays and no new store is made.
            Assert.Equal(1, run.ExitCode);
            Assert.Equal(new[] { "Locking ManicTime UI executable at /opt/ui" }, run.Output);
            Assert.True(File.Exists(Path.Combine(folder, "ManicTime.sdf")));
            Assert.False(File.Exists(Path.Combine(folder, "ManicTimeCore.db")));
        }

        [Fact]
        public void An_old_database_named_on_the_command_line_is_kept()
        {
            var oldDatabase = OldDatabase.Create();
            var folder = Path.GetDirectoryName(oldDatabase);
            // Renaming away from the default name and passing the new name on the command line
            // keeps the old file after a successful run.
            File.Move(oldDatabase, Path.Combine(folder, "Old.sdf"));

            var run = MigratorProcess.Run(folder, "MigratorSdfDatabasePath=Old.sdf");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Done", run.Messages.Last());
            Assert.DoesNotContain("Deleting source database.", run.Messages);
            Assert.True(File.Exists(Path.Combine(folder, "Old.sdf")));
            Assert.True(File.Exists(Path.Combine(folder, "ManicTimeCore.db")));
        }

        [Fact]
        public void A_second_run_on_a_kept_old_database_replaces_the_new_store()
        {
            var oldDatabase = OldDatabase.Create();
            var folder = Path.GetDirectoryName(oldDatabase);
            File.Move(oldDatabase, Path.Combine(folder, "Old.sdf"));
            var store = Path.Combine(folder, "ManicTimeCore.db");
            Assert.Equal(0, MigratorProcess.Run(folder, "MigratorSdfDatabasePath=Old.sdf").ExitCode);
            // Overwrites the migrated store so that the second run must visibly replace it.
            File.WriteAllText(store, "stale");

            var run = MigratorProcess.Run(folder, "MigratorSdfDatabasePath=Old.sdf");

            Assert.Equal(0, run.ExitCode);
            Assert.Equal("Done", run.Messages.Last());
            Assert.NotEqual("stale", File.ReadAllText(store));
        }

        [Fact]
        public async Task More_activities_than_a_batch_and_a_change_log_content_hold_are_all_moved_in_order()
        {
            var oldDatabase = OldDatabase.Create();
            // The recursive query inserts rows 100 to 619, which is 520 activities in group 5,
            // each named 'Window i', starting i minutes after midnight and ending one minute
            // later.
            Execute(oldDatabase, "WITH RECURSIVE n(i) AS (SELECT 100 UNION ALL SELECT i + 1 FROM n WHERE i < 619) " +
                "INSERT INTO [Activity] SELECT i, 2, 'Window ' || i, 5, NULL, datetime('2024-03-06 00:00:00', '+' || i || ' minutes'), 60, datetime('2024-03-06 00:01:00', '+' || i || ' minutes'), 60, NULL FROM n");

            var run = MigratorProcess.Run(Path.GetDirectoryName(oldDatabase));

            Assert.Equal(0, run.ExitCode);
            var activities = await ActivitiesAsync(Path.GetDirectoryName(oldDatabase), "Applications");
            // 522 is the 520 inserted rows plus the sample's two existing activities.
            Assert.Equal(522, activities.Length);
            var windows = activities.Select(a => a.NewValues.GetValue<string>("name")).Where(n => n.StartsWith("Window ")).ToArray();
            // Range(100, 520) yields 100 to 619, so the names must come back in insertion order
            // with none lost.
            Assert.Equal(Enumerable.Range(100, 520).Select(i => "Window " + i), windows);
        }

        [Fact]
        public async Task An_activity_whose_group_is_missing_from_the_old_database_is_left_out()
        {
            var oldDatabase = OldDatabase.Create();
            // Group 999 does not exist in the sample, so this activity has no group.
            Execute(oldDatabase, "INSERT INTO [Activity] VALUES (100, 2, 'Lost window', 999, NULL, '2024-03-05 11:00:00', 60, '2024-03-05 11:30:00', 60, NULL)");

            var run = MigratorProcess.Run(Path.GetDirectoryName(oldDatabase));

            Assert.Equal(0, run.ExitCode);
            // The missing group is reported on the error stream, yet the run still succeeds and
            // keeps only the sample's two activities.
            Assert.Contains("Groups not found: 999.", run.Error);
            var activities = await ActivitiesAsync(Path.GetDirectoryName(oldDatabase), "Applications");
            Assert.Equal(new[] { "report.txt - Notepad", "Example Domain - Chrome" }, activities.Select(a => a.NewValues.GetValue<string>("name")));
        }

        [Fact]
        public void A_computer_usage_state_missing_from_the_old_database_fails_the_run_and_keeps_the_old_database()
        {
            var oldDatabase = OldDatabase.Create();
            // Deleting group 4 makes the run fail with exit code 1 and an exception as the last
            // message. The old database is kept and no new store is created.
            Execute(oldDatabase, "DELETE FROM [Groups] WHERE [GroupId] = 4");

            var run = MigratorProcess.Run(Path.GetDirectoryName(oldDatabase));

            Assert.Equal(1, run.ExitCode);
            Assert.StartsWith("System.Exception: <text 2175352297>", run.Messages.Last());
            Assert.True(File.Exists(oldDatabase));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(oldDatabase), "ManicTimeCore.db")));
        }
    }
}
