using System;
using System.Net;
using System.Net.Http.Headers;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// A server's answer with its body read as T; a body that can't be read leaves the resource
    /// empty and keeps the reason.
    /// </summary>
    public class ServerHttpResponse<T> : ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, string errorCode, HttpHeaders headers, T resource, Exception exception)
            : base(statusCode, errorCode, headers)
        {
            Resource = resource;
            ResourceDeserializationException = exception;
        }

        public ServerHttpResponse(HttpStatusCode statusCode, HttpHeaders headers, T resource, Exception exception)
            : this(statusCode, null, headers, resource, exception)
        {
        }

        public T Resource { get; }

        public Exception ResourceDeserializationException { get; }
    }
}
