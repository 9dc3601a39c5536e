// Stand-in for the client's tracker: turns its events into timeline commands. An activity starts when
// its computer-usage state, or its application, window title or document, starts, and ends at the
// next event (of any kind). An activity is created by the batch in which it first lasts a while (an
// activity that lasts no time is not written) and is extended by later batches.
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators
{
    public class AggregateTimelineCommandGenerator
    {
        private const string ComputerUsage = "ManicTime/ComputerUsage";
        private const string Applications = "ManicTime/Applications";
        private const string Documents = "ManicTime/Documents";

        private CurrentActivity _usage;
        private CurrentActivity _application;
        private ActiveApplicationEvent _activeApplication;
        private ActiveDocumentEvent _activeDocument;

        public Dictionary<TimelineCommandType, object[]> ProcessEvents(IEnumerable<TrackerEvent> events)
        {
            var commands = new List<Tuple<TimelineCommandType, object>>();
            foreach (var @event in events)
            {
                _usage?.ExtendTo(@event.Time);
                _application?.ExtendTo(@event.Time);
                if (@event is ComputerUsageStateEvent usage)
                {
                    Begin(ref _usage, TimelineCommandType.ComputerUsageUpdate, "ManicTime/" + usage.State, @event.Time, commands, () => new[]
                    {
                        new ActivityTimelineDetails { TimelineType = ComputerUsage, Name = usage.State, GroupKey = "ManicTime/" + usage.State }
                    });
                    continue;
                }

                if (@event is ActiveApplicationEvent application)
                {
                    _activeApplication = application;
                    _activeDocument = null;
                }
                else if (@event is ActiveDocumentEvent document)
                {
                    _activeDocument = document;
                }

                if (_activeApplication != null)
                    Begin(ref _application, TimelineCommandType.ConfirmedApplicationsUpdate,
                        string.Join("\n", _activeApplication.Name, _activeApplication.WindowTitle, _activeDocument?.Key),
                        @event.Time, commands, CreateApplicationDetails);
            }

            _usage?.Write(commands);
            _application?.Write(commands);
            return commands.GroupBy(c => c.Item1).ToDictionary(g => g.Key, g => g.Select(c => c.Item2).ToArray());
        }

        public void ResetState()
        {
            _usage = null;
            _application = null;
            _activeApplication = null;
            _activeDocument = null;
        }

        /// <summary>
        /// The same state, application or document goes on; another ends the current activity here
        /// and starts a new one.
        /// </summary>
        private static void Begin(ref CurrentActivity current, TimelineCommandType commandType, string identity, DateTimeOffset time,
            List<Tuple<TimelineCommandType, object>> commands, Func<ActivityTimelineDetails[]> createDetails)
        {
            if (current != null && current.Identity == identity)
                return;
            current?.Write(commands);
            current = new CurrentActivity(commandType, identity, time, createDetails());
        }

        private ActivityTimelineDetails[] CreateApplicationDetails()
        {
            var application = _activeApplication;
            var details = new List<ActivityTimelineDetails>
            {
                new ActivityTimelineDetails
                {
                    TimelineType = Applications,
                    Name = application.WindowTitle,
                    GroupKey = application.Name,
                    Group = new TimelineGroup
                    {
                        TimelineType = Applications,
                        Key = application.Name,
                        Name = application.Name,
                        Color = RandomColorGenerator.GetRandomColor(application.Name),
                        FileName = application.Path
                    }
                }
            };
            var document = _activeDocument;
            if (document != null)
                details.Add(new ActivityTimelineDetails
                {
                    TimelineType = Documents,
                    Name = document.Name,
                    GroupKey = document.Key,
                    Group = new TimelineGroup
                    {
                        TimelineType = Documents,
                        Key = document.Key,
                        Name = document.Name,
                        Color = RandomColorGenerator.GetRandomColor(document.Key),
                        FullPath = document.Key,
                        GroupType = document.DocumentType
                    }
                });
            return details.ToArray();
        }

        private sealed class CurrentActivity
        {
            private readonly TimelineCommandType _commandType;
            private readonly Guid _key = Guid.NewGuid();
            private readonly DateTimeOffset _start;
            private readonly ActivityTimelineDetails[] _details;
            private DateTimeOffset _end;
            private DateTimeOffset? _writtenEnd;

            public CurrentActivity(TimelineCommandType commandType, string identity, DateTimeOffset start, ActivityTimelineDetails[] details)
            {
                _commandType = commandType;
                Identity = identity;
                _start = start;
                _end = start;
                _details = details;
            }

            public string Identity { get; }

            public void ExtendTo(DateTimeOffset time)
            {
                if (time > _end)
                    _end = time;
            }

            /// <summary>
            /// Creates the activity once it lasts a while, then extends it to where it ends now.
            /// </summary>
            public void Write(List<Tuple<TimelineCommandType, object>> commands)
            {
                if (_writtenEnd == null && _end > _start)
                    commands.Add(Tuple.Create(_commandType, (object)new CreateActivity(new TimelineActivity { Key = _key, StartTime = _start, EndTime = _end, TimelineDetails = _details })));
                else if (_writtenEnd != null && _writtenEnd != _end)
                    commands.Add(Tuple.Create(_commandType, (object)new UpdateActivity { ActivityKey = _key, EndTime = _end }));
                else
                    return;
                _writtenEnd = _end;
            }
        }
    }
}
