using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.HttpRequestSending
{
    /// <summary>
    /// Sends HTTP requests over the connections of the cache it came from; disposed after use.
    /// </summary>
    public interface IHttpRequestSender : IDisposable
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default(CancellationToken));
    }
}
