using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Xunit;

namespace Tests.Migrator
{
    /// <summary>
    /// Each test builds its reader over a database from OldDatabase.Create and the fixture
    /// password.
    /// </summary>
    public class SourceDatabaseReaderTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void ReadsTheTimelinesGroupsAndActivitiesOfTheOldDatabase()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password);

            var timelines = reader.GetTimelines(None).ToArray();
            // The tags type appears twice; index 4 is the generic group timeline, the one whose
            // source type is checked below.
            Assert.Equal(new[] { "ManicTime/ComputerUsage", "ManicTime/Applications", "ManicTime/Documents", "ManicTime/Tags", "ManicTime/Generic/Group", "ManicTime/Tags" },
                timelines.Select(t => t.TypeName));
            Assert.Equal("googlecalendar", timelines[4].SourceTypeName);

            // Activities are read by source timeline id, and CountActivities must agree with the
            // rows GetActivities returns.
            var tagged = reader.GetActivities(4, None).ToArray();
            Assert.Equal(2, reader.CountActivities(4, None));
            // The start time keeps its +01:00 offset rather than being moved to UTC.
            Assert.Equal(new DateTimeOffset(2024, 3, 5, 9, 0, 0, TimeSpan.FromHours(1)), tagged[0].StartTime);
            // The text data is decoded with an empty id map, and the note is found under the key
            // "Notes".
            Assert.Equal("Wrote the report", SourceEntityTextDataHelper.GetMappedValuesFromTextData(tagged[0].TextData, new Dictionary<int, int>()).Single(v => v.Key == "Notes").Value);

            // Every activity of timeline 4 must carry a group list id, since .Value throws on
            // null.
            var groupLists = reader.GetGroupLists(tagged.Select(a => a.GroupListId.Value).ToArray(), None).ToArray();
            Assert.Equal(new[] { new[] { 9, 10 }, new[] { 11 } }, groupLists.Select(l => l.GroupIds));
            var tags = reader.GetGroups(groupLists[0].GroupIds, None).Select(g => g.DisplayName);
            // The names come back in the order of the ids asked for, 9 then 10.
            Assert.Equal(new[] { "Project A", "Billable" }, tags);

            var notepad = reader.GetGroups(new[] { 5 }, None).Single();
            // Group 5 must have a folder, since .Value throws on null.
            Assert.Equal("Office", reader.GetFolders(new[] { notepad.FolderId.Value }, None).Single().DisplayName);
        }

        [Fact]
        public void FindsTheComputerUsageGroupsAndDocumentFoldersByTheHashOfTheirKeys()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password);
            // GetGroups is given the hashes of the keys here, where the first test gives it ids.
            var states = new[] { ComputerUsageKeys.Active, ComputerUsageKeys.Away, ComputerUsageKeys.SessionLocked, ComputerUsageKeys.PowerOff }
                .Select(Crypt.GetHashFromString).ToArray();

            var groups = reader.GetGroups(states, None).ToArray();

            Assert.Equal(new[] { "ManicTime/Active", "ManicTime/Away", "ManicTime/SessionLocked", "ManicTime/PowerOff" },
                groups.Select(g => ComputerUsageKeys.GetDisplayKeyFromKeyHash(Crypt.GetHashFromString(g.Key))));
            Assert.Equal(new[] { "Web sites", "Files" },
                reader.GetFolders(new[] { DocumentFolderKeys.WebSites, DocumentFolderKeys.Files }.Select(Crypt.GetHashFromString).ToArray(), None).Select(f => f.DisplayName));
        }

        [Fact]
        public void ReadsEachSettingByItsName()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), OldDatabase.Password);

            // BackupSettings holds other rows before "DatabaseSettings".
            Assert.Equal("ANN-PC", reader.GetDatabaseSettings(None).InstanceName);
            // The newest of two saved pomodoro settings.
            Assert.Equal("Focus", reader.GetLastPomodoroTag(None).WorkNotes);
            Assert.Equal(3, reader.GetSequenceValue("SourceAssignedTagsVersion", None));
            // A sequence name with no row gives null rather than throwing.
            Assert.Null(reader.GetSequenceValue("Unknown", None));
        }

        [Fact]
        public void TablesMissingFromAnOlderDatabaseGiveNoRows()
        {
            string path = OldDatabase.Create();
            // The file is opened directly to drop a table, so the reader meets a database laid out
            // like an older one.
            using (var connection = new SqlCeConnection("Data Source=" + path + ";Password=" + OldDatabase.Password))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "DROP TABLE [server]";
                    command.ExecuteNonQuery();
                }
            }

            // A missing table gives an empty sequence, not an exception.
            Assert.Empty(new SourceDatabaseReader(path, OldDatabase.Password).GetServers(None));
        }

        [Fact]
        public void AWrongPasswordFailsThePasswordCheck()
        {
            var reader = new SourceDatabaseReader(OldDatabase.Create(), "wrong");

            // Any exception type passes; only the failure of the check is required.
            Assert.ThrowsAny<Exception>(() => reader.AssertPassword(None));
        }
    }
}
