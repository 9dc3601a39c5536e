using System.Net;
using System.Net.Http.Headers;

namespace Finkit.ManicTime.Shared.Http
{
    /// <summary>
    /// Anonymous requests.
    /// </summary>
    public class NoCredentials : IServerHttpCredentials
    {
        /// <summary>
        /// The only instance; the constructor is private.
        /// </summary>
        public static readonly NoCredentials Value = new NoCredentials();

        private NoCredentials()
        {
        }

        /// <summary>
        /// Both members are null: no network credentials and no authorization header.
        /// </summary>
        public ICredentials NetworkCredentials => null;

        public AuthenticationHeaderValue AuthorizationHeader => null;
    }
}
