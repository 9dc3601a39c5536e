using System.Net;
using System.Net.Http.Headers;

namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// A token the server handed out, sent as a Bearer Authorization header.
    /// </summary>
    public class OAuthCredentials : IServerHttpCredentials
    {
        public OAuthCredentials(string token)
        {
            AuthorizationHeader = new AuthenticationHeaderValue("Bearer", token);
        }

        public ICredentials NetworkCredentials => null;

        public AuthenticationHeaderValue AuthorizationHeader { get; }
    }
}
