using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Finkit.ManicTime.Shared;
using ManicTime.Client.Tracker.LocalStoreWriting;
using Newtonsoft.Json;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests.Tracker
{
    public class LocalStoreWritingTests
    {
        /// <summary>
        /// All event times and expected activity minutes are counted from this instant, so the +1
        /// hour offset never shows in the results.
        /// </summary>
        private static readonly DateTimeOffset Nine = new DateTimeOffset(2025, 3, 3, 9, 0, 0, TimeSpan.FromHours(1));

        /// <summary>
        /// Notepad with a file, then Firefox with a web site; the computer is active, away a while,
        /// then active again.
        /// </summary>
        private static readonly string[] WorkingMorning =
        {
            Event(0, "usage", new { state = "Active" }),
            Event(0, "application", new { name = "Notepad", path = "/usr/bin/notepad", windowTitle = "todo.txt - Notepad" }),
            Event(0, "document", new { documentType = "ManicTime/Files", key = "/home/me/todo.txt", name = "todo.txt" }),
            Event(20, "application", new { name = "Firefox", path = "/usr/bin/firefox", windowTitle = "News - Firefox" }),
            Event(20, "document", new { documentType = "ManicTime/WebSites", key = "news.example.com", name = "news.example.com" }),
            Event(30, "usage", new { state = "Away" }),
            Event(45, "usage", new { state = "Active" })
        };

        [Fact]
        public async Task The_trackers_events_are_written_at_a_flush_as_activities_in_their_groups_and_each_commit_is_published()
        {
            using (var host = await TrackerClientHost.StartAsync(WorkingMorning))
            {
                var commits = new List<LocalStoreCommit>();
                var writer = host.Container.Resolve<ILocalStoreWriter>();
                writer.ObserveCommits().Subscribe(commits.Add);

                await writer.FlushAsync(CancellationToken.None);

                var timelines = await ChangesByTimelineTypeAsync(host);
                // The last event at minute 45 only closes the open activities, so each timeline
                // holds two activities that end at 45.
                Assert.Equal(new[] { "ManicTime/Active 0-30 Active", "ManicTime/Away 30-45 Away" }, Activities(timelines["ManicTime/ComputerUsage"]));
                Assert.Equal(new[] { "Notepad 0-20 todo.txt - Notepad", "Firefox 20-45 News - Firefox" }, Activities(timelines["ManicTime/Applications"]));
                Assert.Equal(new[] { "/home/me/todo.txt 0-20 todo.txt", "news.example.com 20-45 news.example.com" }, Activities(timelines["ManicTime/Documents"]));

                var documents = timelines["ManicTime/Documents"];
                var file = documents.Single(c => c.EntityType == EntityTypes.Group && c.NewValues.GetValue<string>("key") == "/home/me/todo.txt");
                // A document group's folderId points at the group whose key is the document type.
                Assert.Equal("ManicTime/Files", documents.Single(c => c.EntityId == file.NewValues.GetValue<int>("folderId")).NewValues.GetValue<string>("key"));
                var notepad = timelines["ManicTime/Applications"].Single(c => c.EntityType == EntityTypes.Activity && c.NewValues.GetValue<string>("name") == "todo.txt - Notepad");
                // The document activity is linked to the application activity that was open at the
                // same time.
                Assert.Equal(notepad.EntityId, documents.Single(c => c.EntityType == EntityTypes.Activity && c.NewValues.GetValue<string>("name") == "todo.txt").NewValues.GetValue<int>("relatedActivityId"));

                // One commit per timeline: computer usage, applications and documents.
                Assert.Equal(3, commits.Count);
                Assert.Equal(new[] { "Firefox", "Notepad" }, commits.SelectMany(c => c.UpdatedActivities).Where(a => a.TimelineType == "ManicTime/Applications").Select(a => a.GroupKey).OrderBy(k => k));
            }
        }

        [Fact]
        public async Task A_batch_whose_commit_failed_is_written_at_the_next_flush_and_only_once()
        {
            using (var host = await TrackerClientHost.StartAsync(WorkingMorning))
            {
                var commits = new List<LocalStoreCommit>();
                var writer = host.Container.Resolve<ILocalStoreWriter>();
                var cancellation = new CancellationTokenSource();
                // The flush is cancelled once its first timeline is written, so the next one fails.
                writer.ObserveCommits().Subscribe(c => { commits.Add(c); cancellation.Cancel(); });

                // ThrowsAny also accepts types derived from Exception, so any exception type from
                // the cancelled flush passes.
                await Assert.ThrowsAnyAsync<Exception>(() => writer.FlushAsync(cancellation.Token));
                // Only the first timeline's commit got through before the cancellation.
                Assert.Single(commits);

                await writer.FlushAsync(CancellationToken.None);

                // After the second flush all three timelines have committed.
                Assert.Equal(3, commits.Select(c => c.TimelineKey).Distinct().Count());
                var timelines = await ChangesByTimelineTypeAsync(host);
                // Two activities per timeline show that the batch already committed was not
                // written again.
                Assert.Equal(2, Activities(timelines["ManicTime/ComputerUsage"]).Length);
                Assert.Equal(2, Activities(timelines["ManicTime/Applications"]).Length);
                Assert.Equal(2, Activities(timelines["ManicTime/Documents"]).Length);
            }
        }

        [Fact]
        public async Task The_local_store_log_gets_a_line_for_each_step_of_the_flush_at_stop()
        {
            var host = await TrackerClientHost.StartAsync(WorkingMorning, new DynamicSettings().Set("tracking.localStore.maxLogSize", 1));
            var log = Path.Combine(host.Folder, "Logs", "ManicTimeLocalStore.log");
            // The flush runs at stop, so the log is complete only after Stop.
            host.Stop();

            string[] names = null;
            // Polls for up to 100 × 50 ms = 5 seconds, until the log ends with StopLogEntry.
            for (var i = 0; i < 100 && names?.LastOrDefault() != "StopLogEntry"; i++)
            {
                await Task.Delay(50);
                // The entry name is the fourth space-separated field of each line.
                names = File.Exists(log) ? File.ReadAllLines(log).Select(l => l.Split(' ')[3]).ToArray() : null;
            }
            // Dispose deletes the folder and the log in it, so it has to come after the log is
            // read.
            host.Dispose();

            Assert.Equal(new[] { "StartLogEntry", "FlushStarted", "EventBatchCreated", "CommandBatchCreated", "CommandBatchCreated",
                "ChangeBatchCommited", "ChangeBatchCommited", "ChangeBatchCommited", "FlushEnded" }, names.Take(9));
            Assert.Equal("StopLogEntry", names.Last());
        }

        /// <summary>
        /// A flush takes 5000 events a batch. An activity that goes on into the next batch is
        /// extended there; a new state starts a new activity.
        /// </summary>
        [Fact]
        public async Task Events_past_a_batch_of_5000_extend_the_batchs_last_activity_in_the_next_batch_until_the_state_changes()
        {
            // Event i falls on second i, so events 0 to 4999 fill the first batch. Event 5000
            // opens the second batch, with Away at second 5001 and Active at 5002.
            var events = Enumerable.Range(0, 5001).Select(i => Event(i / 60.0, "usage", new { state = "Active" }))
                .Concat(new[] { Event(5001 / 60.0, "usage", new { state = "Away" }), Event(5002 / 60.0, "usage", new { state = "Active" }) });
            using (var host = await TrackerClientHost.StartAsync(events.ToArray()))
            {
                var commits = new List<LocalStoreCommit>();
                var writer = host.Container.Resolve<ILocalStoreWriter>();
                writer.ObserveCommits().Subscribe(commits.Add);

                await writer.FlushAsync(CancellationToken.None);

                Assert.Equal(2, commits.Count);
                var first = commits[0].UpdatedActivities.Single();
                // The first batch ends with the event at second 4999.
                Assert.Equal(Nine.AddSeconds(4999), first.EndTime);
                var extended = commits[1].UpdatedActivities.Single(a => a.ActivityId == first.ActivityId);
                Assert.Equal(new[] { Nine, Nine.AddSeconds(5001) }, new[] { extended.StartTime, extended.EndTime });
                var away = commits[1].UpdatedActivities.Single(a => a.ActivityId != first.ActivityId);
                Assert.Equal(new object[] { "ManicTime/Away", Nine.AddSeconds(5001), Nine.AddSeconds(5002) }, new object[] { away.GroupKey, away.StartTime, away.EndTime });
                // 5001 s is 83.35 minutes and 5002 s is 83.366…, which rounds to 83.37.
                Assert.Equal(new[] { "ManicTime/Active 0-83.35 Active", "ManicTime/Away 83.35-83.37 Away" }, Activities((await ChangesByTimelineTypeAsync(host))["ManicTime/ComputerUsage"]));
            }
        }

        private static string Event(double minutes, string kind, object values)
        {
            // Minutes are rounded to whole seconds, so 5001 / 60.0 lands exactly on second 5001.
            return JsonConvert.SerializeObject(new { time = Nine.AddSeconds(Math.Round(minutes * 60)), kind, values });
        }

        private static async Task<Dictionary<string, Change[]>> ChangesByTimelineTypeAsync(TrackerClientHost host)
        {
            var service = host.Container.Resolve<ITimelineService>();
            var result = new Dictionary<string, Change[]>();
            foreach (var timeline in await service.GetTimelinesAsync(CancellationToken.None))
                result.Add(timeline.Schema.Type.Name, (await service.GetChangesAsync(timeline.TimelineKey, 1, int.MaxValue, 100000, CancellationToken.None)).Changes);
            return result;
        }

        /// <summary>
        /// Each activity as it stands after its last change: group key, minutes from nine, name.
        /// </summary>
        private static string[] Activities(Change[] changes)
        {
            // A group with more than one change would make ToDictionary throw on the duplicate
            // EntityId.
            var groupKeys = changes.Where(c => c.EntityType == EntityTypes.Group).ToDictionary(c => c.EntityId, c => c.NewValues.GetValue<string>("key"));
            // The last change of an activity holds its current values.
            return changes.Where(c => c.EntityType == EntityTypes.Activity).GroupBy(c => c.EntityId).Select(g => g.Last().NewValues)
                .Select(v => new { v, Interval = v.GetActivityTimeInterval() })
                .OrderBy(a => a.Interval.Start)
                .Select(a => $"{groupKeys[a.v.GetValue<int>("groupId")]} {Minutes(a.Interval.Start)}-{Minutes(a.Interval.End)} {a.v.GetValue<string>("name")}")
                .ToArray();
        }

        private static string Minutes(DateTimeOffset time)
        {
            // The invariant culture keeps "." as the decimal separator, as in "83.35", whatever
            // the machine's locale.
            return Math.Round((time - Nine).TotalMinutes, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
