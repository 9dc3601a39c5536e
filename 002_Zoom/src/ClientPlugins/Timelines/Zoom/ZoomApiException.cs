/*
 * Exception for failed Zoom API calls; the status-code constructors build the message as "HTTP:
 * <status>, response: <body>", while the wrapping one reuses the inner exception's message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.Zoom
{
  public class ZoomApiException : Exception
  {
    private static string ToMessage(HttpStatusCode statusCode, string responseContent)
    {
      return $"HTTP: {statusCode}, response: {responseContent}";
    }

    public ZoomApiException() : base() { }
    /// <summary>
    /// ex must not be null, since its Message is read while building the base exception.
    /// </summary>
    public ZoomApiException(Exception ex) : base(ex.Message, ex) { }
    public ZoomApiException(HttpStatusCode statusCode, string responseContent) 
      : base(ToMessage(statusCode, responseContent)) { }
    public ZoomApiException(HttpStatusCode statusCode, string responseContent, Exception innerException) 
      : base(ToMessage(statusCode, responseContent), innerException) { }
  }
}
