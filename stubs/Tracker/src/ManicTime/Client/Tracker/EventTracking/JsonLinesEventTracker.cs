// Stand-in for the client's tracker: instead of watching a desktop, it publishes the events of a file
// of JSON lines, one event a line: {"time": "2025-03-03T09:00:00+01:00", "kind": "usage", "values": {"state": "Active"}};
// kinds: usage (state), application (name, path, windowTitle), document (documentType, key, name).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ManicTime.Client.Tracker.EventTracking
{
    public class JsonLinesEventTracker : IEventTracker
    {
        private static readonly Dictionary<string, Type> EventTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "usage", typeof(ComputerUsageStateEvent) },
            { "application", typeof(ActiveApplicationEvent) },
            { "document", typeof(ActiveDocumentEvent) }
        };

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset };

        private readonly Subject<TrackerEvent> _events = new Subject<TrackerEvent>();
        private readonly string _filePath;
        private bool _published;

        public JsonLinesEventTracker(string filePath)
        {
            _filePath = filePath;
        }

        public IObservable<TrackerEvent> Observe()
        {
            return _events;
        }

        /// <summary>
        /// Publishes the file's events in their order, once; without a file, none.
        /// </summary>
        public void Start()
        {
            if (_published || _filePath == null)
                return;
            _published = true;
            foreach (var line in File.ReadLines(_filePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var json = JsonConvert.DeserializeObject<JObject>(line, Settings);
                var @event = (TrackerEvent)(json["values"] ?? new JObject()).ToObject(EventTypes[(string)json["kind"]]);
                @event.Time = json["time"].ToObject<DateTimeOffset>();
                _events.OnNext(@event);
            }
        }

        public void Stop()
        {
        }
    }
}
