// Stand-in for the sync server: how it is started (its port, the version it reports, whether it
// serves the v3 tag list and client state, and the one user of token sign-in).
using System;

namespace SyncServer
{
    public class ServerOptions
    {
        public int Port { get; set; }

        /// <summary>
        /// Sent with every answer.
        /// </summary>
        public Version ServerVersion { get; set; } = new Version(5, 0);

        /// <summary>
        /// "3.0" serves the tag list and client state only through the v2 interface.
        /// </summary>
        public string ApiVersion { get; set; } = "3.1";

        /// <summary>
        /// With a user, every request but the token request needs a token from the password grant;
        /// without one, requests are anonymous.
        /// </summary>
        public string User { get; set; }

        public string Password { get; set; }
    }
}
