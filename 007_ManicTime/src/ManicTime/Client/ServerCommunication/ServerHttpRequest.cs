using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Finkit.ManicTime.Shared.Http;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// One request to a server: a success status is expected unless other statuses are allowed,
    /// and it is sent with the client's credentials unless it names its own.
    /// </summary>
    public class ServerHttpRequest
    {
        private readonly HashSet<HttpStatusCode> _allowedStatusCodes = new HashSet<HttpStatusCode>();

        public ServerHttpRequest(HttpMethod method, string url)
        {
            Method = method;
            Url = url;
        }

        /// <summary>
        /// The content is sent as JSON written with the given settings, under the given media type.
        /// </summary>
        public ServerHttpRequest(HttpMethod method, string url, object content, string contentType, JsonSerializerSettings serializerSettings)
            : this(method, url)
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, serializerSettings), Encoding.UTF8, contentType);
        }

        public HttpMethod Method { get; }

        public string Url { get; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public HttpContent Content { get; private set; }

        public IServerHttpCredentials Credentials { get; private set; }

        /// <summary>
        /// When set, the body of an allowed error status is not read into the resource.
        /// </summary>
        public bool DeserializeOnlyOnSuccessStatusCode { get; set; }

        public bool IsStatusCodeAllowed(HttpStatusCode statusCode)
        {
            return (int)statusCode >= 200 && (int)statusCode <= 299 || _allowedStatusCodes.Contains(statusCode);
        }

        public ServerHttpRequest AddHeader(KeyValuePair<string, string> header)
        {
            Headers[header.Key] = header.Value;
            return this;
        }

        public ServerHttpRequest SetCredentials(IServerHttpCredentials credentials)
        {
            Credentials = credentials;
            return this;
        }

        public ServerHttpRequest DisableEnsureSuccessStatusCode(HttpStatusCode statusCode)
        {
            _allowedStatusCodes.Add(statusCode);
            return this;
        }

        public ServerHttpRequest SetContent(HttpContent content)
        {
            Content = content;
            return this;
        }
    }
}
