using System.Net;
using System.Net.Http.Headers;

namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// A user and password (Domain/Username) that the connection negotiates with the server.
    /// </summary>
    public class NtlmCredentials : IServerHttpCredentials
    {
        public NtlmCredentials(ICredentials credentials)
        {
            NetworkCredentials = credentials;
        }

        public ICredentials NetworkCredentials { get; }

        public AuthenticationHeaderValue AuthorizationHeader => null;
    }
}
