using System.Net;
using System.Net.Http.Headers;

namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// How requests to a server sign in: network credentials that the connection negotiates
    /// (NTLM), an Authorization header sent with every request (a token), or neither.
    /// </summary>
    public interface IServerHttpCredentials
    {
        ICredentials NetworkCredentials { get; }

        AuthenticationHeaderValue AuthorizationHeader { get; }
    }
}
