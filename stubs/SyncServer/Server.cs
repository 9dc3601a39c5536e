// Stand-in for the sync server that the client's HTTP layer (007) calls. On
// http://127.0.0.1:<port> it serves only what the client calls: the home document with its links
// (v3, or v2 when the Accept header asks for it), token sign-in with the password grant, the
// tag-combination list with its entity tag, client state, environments, the screenshot settings
// and uploads, and the timelines it holds with their activities (server tag timelines, made by
// the day view's create request; the timeline change endpoints are not served yet). State is kept
// in memory; every answer is computed from the requests received. Every answer carries the
// server's version and environment id in the headers the client reads them from.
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
                case "GET timelines/*":
                    return _timelines.TryGetValue(segments[1], out var timeline) ? (200, TimelineResource(timeline)) : (404, null);
                case "GET timelines/*/activities":
                    return Activities(segments[1], query);
                case "POST personal/dayview/createservertagtimeline":
                    var created = new ServerTimeline { TimelineKey = Guid.NewGuid().ToString("N"), Name = "Server tags", SchemaName = "ManicTime/Tags", SchemaVersion = "1.0.0.0" };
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
        /// The activities of a timeline are the entities its changes made in the time range; the
        /// timelines held here have no changes yet, so they have none.
        /// </summary>
        private (int, object) Activities(string timelineKey, System.Collections.Specialized.NameValueCollection query)
        {
            if (!_timelines.TryGetValue(timelineKey, out var timeline))
                return (404, null);
            if (!DateTimeOffset.TryParse(query["fromTime"], out var fromTime) || !DateTimeOffset.TryParse(query["toTime"], out var toTime) || toTime < fromTime)
                return (400, new { error = "fromTime and toTime are needed." });
            var resource = TimelineResource(timeline);
            resource["entities"] = new object[0];
            return (200, resource);
        }

        /// <summary>
        /// The timelines held here live on the server, so only the server owns them.
        /// </summary>
        private bool Matches(ServerTimeline timeline, System.Collections.Specialized.NameValueCollection query)
        {
            return (query["timelineKey"] == null || query["timelineKey"] == timeline.TimelineKey)
                   && (query["schemaName"] == null || query["schemaName"] == timeline.SchemaName)
                   && (query["environmentId"] == null || query["environmentId"] == EnvironmentId)
                   && query["ownedOnly"] != "True";
        }

        private Dictionary<string, object> TimelineResource(ServerTimeline timeline)
        {
            return new Dictionary<string, object>
            {
                ["timelineKey"] = timeline.TimelineKey,
                ["name"] = timeline.Name,
                ["schema"] = new { name = timeline.SchemaName, version = timeline.SchemaVersion },
                ["homeEnvironment"] = new { environmentId = EnvironmentId, deviceName = "Server" },
                ["updateProtocol"] = "Changes",
                ["links"] = new[] { Link("self", "/timelines/" + timeline.TimelineKey), Link("manictime/activities", "/timelines/" + timeline.TimelineKey + "/activities") }
            };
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

        private sealed class ServerTimeline
        {
            public string TimelineKey;
            public string Name;
            public string SchemaName;
            public string SchemaVersion;
        }
    }
}
