using System.Net;
using System.Net.Http;

namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// A server answered with a status code that the request does not accept; the error code is
    /// the server's own, when it sent one.
    /// </summary>
    public class HttpStatusCodeException : HttpRequestException
    {
        public HttpStatusCodeException(HttpStatusCode statusCode, string errorCode)
            : base($"The server answered {(int)statusCode} {statusCode}" + (errorCode == null ? "." : $" ({errorCode})."), null, statusCode)
        {
            ErrorCode = errorCode;
        }

        public string ErrorCode { get; }
    }
}
