using System;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using Finkit.ManicTime.Shared.Http;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// A server's answer. The server sends its version, its environment id and an error code in
    /// headers of their own; the entity tag is the ETag header as sent.
    /// </summary>
    public class ServerHttpResponse
    {
        public const string ServerVersionHeader = "X-Server-Version";
        public const string ServerEnvironmentIdHeader = "X-Server-EnvironmentId";
        public const string ErrorCodeHeader = "X-Error-Code";

        public ServerHttpResponse(HttpStatusCode statusCode, string errorCode, HttpHeaders headers)
        {
            StatusCode = statusCode;
            ErrorCode = errorCode;
            Headers = headers;
        }

        public HttpStatusCode StatusCode { get; }

        public string ErrorCode { get; }

        public HttpHeaders Headers { get; }

        /// <summary>
        /// Null when the server sent no version or one that is not a version number.
        /// </summary>
        public Version ServerVersion => Version.TryParse(GetHeader(Headers, ServerVersionHeader), out var version) ? version : null;

        public string ServerEnvironmentId => GetHeader(Headers, ServerEnvironmentIdHeader);

        public string ETag => GetHeader(Headers, "ETag");

        public void EnsureSuccessStatusCode()
        {
            if ((int)StatusCode < 200 || (int)StatusCode > 299)
                throw new HttpStatusCodeException(StatusCode, ErrorCode);
        }

        /// <summary>
        /// The same answer with another resource.
        /// </summary>
        public ServerHttpResponse<T> WithResource<T>(T resource)
        {
            return new ServerHttpResponse<T>(StatusCode, ErrorCode, Headers, resource, null);
        }

        public static string GetHeader(HttpHeaders headers, string name)
        {
            return headers != null && headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }
    }
}
