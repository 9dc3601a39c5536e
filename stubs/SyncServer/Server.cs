// Stand-in for the sync server that the client's HTTP layer (007) calls. On
// http://127.0.0.1:<port> it serves only what the client calls: the home document with its links
// (v3, or v2 when the Accept header asks for it), token sign-in with the password grant, the
// tag-combination list with its entity tag, client state, environments, the screenshot settings
// and uploads, and the timelines it holds: server tag timelines (made by the day view's create
// request) and the timelines clients publish (listed with their filters, created, read, deleted,
// their changes read after a change id and added after the expected last change id), with their
// activities. State is kept in memory; every answer is computed from the requests received. Every
// answer carries the server's version and environment id in the headers the client reads them
// from; a timeline a client creates is homed in the environment its request names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace SyncServer
{
    public sealed class Server : IDisposable
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// The request header that names the client's environment.
        /// </summary>
        public const string ClientEnvironmentIdHeader = "X-Client-EnvironmentId";

        private readonly HttpListener _listener = new HttpListener();
        private readonly ServerOptions _options;
        private readonly object _syncRoot = new object();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly Dictionary<string, DeviceEnvironment> _environments = new Dictionary<string, DeviceEnvironment>();
        private readonly Dictionary<string, ServerTimeline> _timelines = new Dictionary<string, ServerTimeline>();
        private string[] _tagCombinations = new string[0];
        private int _tagCombinationListVersion;

        private Server(ServerOptions options)
        {
            _options = options;
            Url = "http://127.0.0.1:" + options.Port;
        }

        public string Url { get; }

        public string EnvironmentId { get; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Method, path and query of every request, in the order received.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        /// <summary>
        /// The client state last published, as sent.
        /// </summary>
        public ClientStateBody ClientState { get; private set; }

        public static Server Start(ServerOptions options)
        {
            var server = new Server(options);
            server._listener.Prefixes.Add(server.Url + "/");
            server._listener.Start();
            Task.Run(server.AcceptAsync);
            return server;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                byte[] body;
                using (var stream = new MemoryStream())
                {
                    request.InputStream.CopyTo(stream);
                    body = stream.ToArray();
                }
                var segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var v2 = (request.AcceptTypes ?? new string[0]).Any(t => t.Contains(".v2+"));
                response.Headers["X-Server-Version"] = _options.ServerVersion.ToString();
                response.Headers["X-Server-EnvironmentId"] = EnvironmentId;
                (int Status, object Answer) result;
                lock (_syncRoot)
                {
                    Requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery);
                    if (_options.User != null && request.Url.AbsolutePath != "/token" && !_tokens.Contains(request.Headers["Authorization"]?.Replace("Bearer ", "") ?? ""))
                    {
                        response.AddHeader("WWW-Authenticate", "Bearer");
                        result = (401, Home(false));
                    }
                    else
                    {
                        result = Answer(request, segments, body, v2, response);
                    }
                }
                response.StatusCode = result.Status;
                if (result.Answer != null)
                {
                    var json = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(result.Answer, JsonOptions));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(json, 0, json.Length);
                }
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                Console.Error.WriteLine(e);
            }
            response.Close();
        }

        private (int, object) Answer(HttpListenerRequest request, string[] segments, byte[] body, bool v2, HttpListenerResponse response)
        {
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var route = string.Join("/", segments.Select((s, i) => i == 1 && (segments[0] == "screenshots" || segments[0] == "timelines") ? "*" : s));
            switch (request.HttpMethod + " " + route)
            {
                case "GET ":
                    return (200, Home(v2));
                case "POST token":
                    return Token(HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body)));
                case "GET tagcombinationlist":
                    response.Headers["ETag"] = TagCombinationListETag;
                    return request.Headers["If-None-Match"] == TagCombinationListETag ? (304, null) : (200, TagCombinationList());
                case "POST tagcombinationlist":
                    _tagCombinations = Read<TagCombinationListBody>(body).TagCombinations ?? new string[0];
                    _tagCombinationListVersion++;
                    response.Headers["ETag"] = TagCombinationListETag;
                    return (200, TagCombinationList());
                case "POST clientstate":
                case "PUT clientstate":
                    return PublishClientState(Read<ClientStateBody>(body));
                case "GET environments":
                    return (200, new { environments = _environments.Values.Select(e => new { deviceDisplayName = e.DeviceName ?? e.EnvironmentId, updatedUtcTime = e.UpdatedUtcTime, timeStamp = e.Timestamp.ToString(), environment = new { environmentId = e.EnvironmentId, deviceName = e.DeviceName } }).ToArray() });
                case "POST environments":
                    var replaceEnvironmentId = Read<EnvironmentPostBody>(body).ReplaceEnvironmentId;
                    return replaceEnvironmentId != null && _environments.Remove(replaceEnvironmentId) ? (200, new { replaceEnvironmentId }) : (404, new { error = "Environment not found." });
                case "GET screenshots":
                    return (200, new { enabled = true, blur = false, links = new[] { Link("self", "/screenshots") }, environments = _environments.Values.Select(e => new { environmentId = e.EnvironmentId, sequence = e.LastScreenshotSequence }).ToArray() });
                case "POST screenshots/*":
                    return UploadScreenshot(segments[1], query, request.ContentType, body);
                case "GET timelines":
                    return (200, new { timelines = _timelines.Values.Where(t => Matches(t, query)).Select(TimelineResource).ToArray() });
                case "POST timelines":
                    return CreateTimeline(Read<TimelineBody>(body), request.Headers[ClientEnvironmentIdHeader]);
                case "GET timelines/*":
                    return _timelines.TryGetValue(segments[1], out var timeline) ? (200, TimelineResource(timeline)) : (404, null);
                case "DELETE timelines/*":
                    return _timelines.Remove(segments[1]) ? (204, null) : (404, null);
                case "GET timelines/*/changes":
                    return GetChanges(segments[1], query);
                case "POST timelines/*/changes":
                    return AddChanges(segments[1], Read<ChangesBody>(body));
                case "GET timelines/*/activities":
                    return Activities(segments[1], query);
                case "POST personal/dayview/createservertagtimeline":
                    var created = new ServerTimeline { TimelineKey = Guid.NewGuid().ToString("N"), Name = "Server tags", Schema = new SchemaBody { Name = "ManicTime/Tags", Version = "1.0.0.0" }, HomeEnvironmentId = EnvironmentId };
                    _timelines.Add(created.TimelineKey, created);
                    return (200, new { timelineKey = created.TimelineKey });
                default:
                    return (404, null);
            }
        }

        /// <summary>
        /// A server that serves API 3.0 has no v3 tag list or client state.
        /// </summary>
        private object Home(bool v2)
        {
            var links = new List<object> { Link("manictime/timelines", "/timelines") };
            if (v2 || _options.ApiVersion != "3.0")
            {
                links.Add(Link("manictime/tagcombinationlist", "/tagcombinationlist"));
                links.Add(Link("manictime/clientState", "/clientstate"));
            }
            if (!v2)
            {
                links.Add(Link("manictime/environments", "/environments"));
                links.Add(Link("manictime/screenshots", "/screenshots"));
                if (_options.User != null)
                    links.Add(Link("manictime/token", "/token"));
            }
            return new { links };
        }

        private (int, object) Token(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["grant_type"] != "password")
                return (400, new { error = "unsupported_grant_type" });
            if (form["username"] != _options.User || form["password"] != _options.Password)
                return (400, new { error = "invalid_grant" });
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new { token });
        }

        private string TagCombinationListETag => "\"" + _tagCombinationListVersion + "\"";

        private object TagCombinationList()
        {
            return new { tagCombinations = _tagCombinations, links = new[] { Link("self", "/tagcombinationlist") } };
        }

        /// <summary>
        /// A v2 client state names the device that publishes it.
        /// </summary>
        private (int, object) PublishClientState(ClientStateBody clientState)
        {
            ClientState = clientState;
            if (clientState.ClientEnvironment?.EnvironmentId != null)
                GetEnvironment(clientState.ClientEnvironment.EnvironmentId).DeviceName = clientState.ClientEnvironment.DeviceName;
            return (204, null);
        }

        /// <summary>
        /// Each device's sequence only grows; an upload with a sequence not above the last is
        /// refused.
        /// </summary>
        private (int, object) UploadScreenshot(string environmentId, System.Collections.Specialized.NameValueCollection query, string contentType, byte[] image)
        {
            if (image.Length == 0 || !long.TryParse(query["sequence"], out var sequence))
                return (400, new { error = "An image and its sequence are needed." });
            var environment = GetEnvironment(environmentId);
            if (sequence <= environment.LastScreenshotSequence)
                return (409, new { error = "Sequence already uploaded." });
            environment.LastScreenshotSequence = sequence;
            return (200, new
            {
                time = query["time"],
                format = contentType?.Substring(contentType.IndexOf('+') + 1),
                width = int.Parse(query["width"]),
                height = int.Parse(query["height"]),
                sequence,
                applicationChanged = query["applicationChanged"] == null ? (bool?)null : bool.Parse(query["applicationChanged"])
            });
        }

        /// <summary>
        /// The activities of a timeline are the activities its changes left, as they are now, whose
        /// time interval (start and duration in seconds) meets the time range.
        /// </summary>
        private (int, object) Activities(string timelineKey, System.Collections.Specialized.NameValueCollection query)
        {
            if (!_timelines.TryGetValue(timelineKey, out var timeline))
                return (404, null);
            if (!DateTimeOffset.TryParse(query["fromTime"], out var fromTime) || !DateTimeOffset.TryParse(query["toTime"], out var toTime) || toTime < fromTime)
                return (400, new { error = "fromTime and toTime are needed." });
            var entities = new Dictionary<(string, int), ChangeBody>();
            foreach (var change in timeline.Changes)
            {
                if (change.ChangeType == "Delete")
                    entities.Remove((change.EntityType, change.EntityId));
                else
                    entities[(change.EntityType, change.EntityId)] = change;
            }
            var resource = TimelineResource(timeline);
            resource["entities"] = entities.Values
                .Where(c => c.EntityType == "activity" && c.NewValues.TryGetProperty("timeInterval", out var interval)
                            && interval.GetProperty("start").GetDateTimeOffset() < toTime
                            && interval.GetProperty("start").GetDateTimeOffset().AddSeconds(interval.GetProperty("duration").GetInt32()) > fromTime)
                .Select(c => new { entityType = c.EntityType, entityId = c.EntityId, values = c.NewValues })
                .ToArray();
            return (200, resource);
        }

        /// <summary>
        /// Server tag timelines are the server's own; the timelines clients publish are the user's.
        /// </summary>
        private bool Matches(ServerTimeline timeline, System.Collections.Specialized.NameValueCollection query)
        {
            return (query["timelineKey"] == null || query["timelineKey"] == timeline.TimelineKey)
                   && (query["schemaName"] == null || query["schemaName"] == timeline.Schema.Name)
                   && (query["environmentId"] == null || query["environmentId"] == timeline.HomeEnvironmentId)
                   && (query["ownedOnly"] != "True" || timeline.HomeEnvironmentId != EnvironmentId);
        }

        /// <summary>
        /// A new timeline is homed in the environment the request names (the server's own when it
        /// names none), which becomes an environment of the server. A key that is taken is refused
        /// unless the client republishes, which starts the timeline over.
        /// </summary>
        private (int, object) CreateTimeline(TimelineBody body, string environmentId)
        {
            if (body.TimelineKey == null || body.Schema?.Name == null)
                return (400, new { error = "A timeline key and schema are needed." });
            if (_timelines.ContainsKey(body.TimelineKey) && body.Republish != true)
                return (409, new { error = "Timeline exists." });
            var timeline = new ServerTimeline { TimelineKey = body.TimelineKey, Name = body.Name, Schema = body.Schema, HomeEnvironmentId = environmentId ?? EnvironmentId, Properties = body.Properties };
            if (environmentId != null)
                GetEnvironment(environmentId);
            _timelines[timeline.TimelineKey] = timeline;
            return (201, TimelineResource(timeline));
        }

        /// <summary>
        /// The changes after the given one (from the first without one), at most maxChangeCount; a
        /// change id the timeline does not hold is a conflict.
        /// </summary>
        private (int, object) GetChanges(string timelineKey, System.Collections.Specialized.NameValueCollection query)
        {
            if (!_timelines.TryGetValue(timelineKey, out var timeline))
                return (404, null);
            var after = query["afterChangeId"] == null ? 0 : timeline.Changes.FindIndex(c => c.ChangeId == query["afterChangeId"]) + 1;
            if (after == 0 && query["afterChangeId"] != null)
                return (409, new { error = "Change " + query["afterChangeId"] + " not found." });
            var resource = TimelineResource(timeline);
            resource["changes"] = timeline.Changes.Skip(after).Take(int.TryParse(query["maxChangeCount"], out var max) ? max : int.MaxValue).Select(ChangeResource).ToArray();
            return (200, resource);
        }

        /// <summary>
        /// Changes are added only by a client that knows the timeline's home and last change (both
        /// parts of the id), and only in sequence after it; otherwise it is a conflict.
        /// </summary>
        private (int, object) AddChanges(string timelineKey, ChangesBody body)
        {
            if (!_timelines.TryGetValue(timelineKey, out var timeline))
                return (404, null);
            if (body.ExpectedEnvironmentId != timeline.HomeEnvironmentId || body.ExpectedLastChangeId != timeline.LastChangeId)
                return (409, new { error = "The timeline has moved on." });
            var sequence = timeline.LastChangeId == null ? 0 : Sequence(timeline.LastChangeId);
            if (body.Changes == null || body.Changes.Select(c => Sequence(c.ChangeId)).Where((s, i) => s != sequence + i + 1).Any())
                return (400, new { error = "Changes must follow the last change in sequence." });
            timeline.Changes.AddRange(body.Changes);
            return (200, TimelineResource(timeline));
        }

        private static int Sequence(string changeId)
        {
            return int.Parse(changeId.Split(',')[0]);
        }

        private Dictionary<string, object> TimelineResource(ServerTimeline timeline)
        {
            var path = "/timelines/" + timeline.TimelineKey;
            return new Dictionary<string, object>
            {
                ["timelineKey"] = timeline.TimelineKey,
                ["name"] = timeline.Name,
                ["schema"] = timeline.Schema,
                ["homeEnvironment"] = new { environmentId = timeline.HomeEnvironmentId, deviceName = timeline.HomeEnvironmentId == EnvironmentId ? "Server" : _environments.GetValueOrDefault(timeline.HomeEnvironmentId)?.DeviceName },
                ["lastChangeId"] = timeline.LastChangeId,
                ["updateProtocol"] = "Changes",
                ["properties"] = timeline.Properties,
                ["links"] = new[] { Link("self", path), Link("manictime/getchanges", path + "/changes"), Link("manictime/addchanges", path + "/changes"), Link("manictime/activities", path + "/activities") }
            };
        }

        private static object ChangeResource(ChangeBody change)
        {
            return new { changeId = change.ChangeId, changeType = change.ChangeType, entityId = change.EntityId, entityType = change.EntityType, oldValues = change.OldValues, newValues = change.NewValues };
        }

        private DeviceEnvironment GetEnvironment(string environmentId)
        {
            if (!_environments.TryGetValue(environmentId, out var environment))
                _environments.Add(environmentId, environment = new DeviceEnvironment { EnvironmentId = environmentId });
            environment.UpdatedUtcTime = DateTime.UtcNow;
            environment.Timestamp++;
            return environment;
        }

        private object Link(string rel, string path)
        {
            return new { rel, href = Url + path };
        }

        /// <summary>
        /// Names are matched without regard to case (the client writes them Pascal-cased).
        /// </summary>
        private static T Read<T>(byte[] body)
        {
            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }

        public sealed class ClientStateBody
        {
            public StopwatchStateBody StopwatchState { get; set; }

            public ClientEnvironmentBody ClientEnvironment { get; set; }
        }

        public sealed class StopwatchStateBody
        {
            public DateTimeOffset StartTime { get; set; }

            public string Tags { get; set; }

            public string Notes { get; set; }
        }

        public sealed class ClientEnvironmentBody
        {
            public string EnvironmentId { get; set; }

            public string DeviceName { get; set; }
        }

        private sealed class TagCombinationListBody
        {
            public string[] TagCombinations { get; set; }
        }

        private sealed class EnvironmentPostBody
        {
            public string ReplaceEnvironmentId { get; set; }
        }

        private sealed class DeviceEnvironment
        {
            public string EnvironmentId;
            public string DeviceName;
            public DateTime UpdatedUtcTime;
            public long Timestamp;
            public long? LastScreenshotSequence;
        }

        private sealed class TimelineBody
        {
            public string TimelineKey { get; set; }

            public string Name { get; set; }

            public SchemaBody Schema { get; set; }

            public PropertyBody[] Properties { get; set; }

            public bool? Republish { get; set; }
        }

        public sealed class SchemaBody
        {
            public string Name { get; set; }

            public string Version { get; set; }

            public SchemaBody BaseSchema { get; set; }
        }

        public sealed class PropertyBody
        {
            public string Name { get; set; }

            public string Value { get; set; }
        }

        private sealed class ChangesBody
        {
            public string ExpectedEnvironmentId { get; set; }

            public string ExpectedLastChangeId { get; set; }

            public ChangeBody[] Changes { get; set; }
        }

        private sealed class ChangeBody
        {
            public string ChangeId { get; set; }

            public string ChangeType { get; set; }

            public int EntityId { get; set; }

            public string EntityType { get; set; }

            public JsonElement OldValues { get; set; }

            public JsonElement NewValues { get; set; }
        }

        private sealed class ServerTimeline
        {
            public string TimelineKey;
            public string Name;
            public SchemaBody Schema;
            public string HomeEnvironmentId;
            public PropertyBody[] Properties;
            public readonly List<ChangeBody> Changes = new List<ChangeBody>();

            public string LastChangeId => Changes.LastOrDefault()?.ChangeId;
        }
    }
}
