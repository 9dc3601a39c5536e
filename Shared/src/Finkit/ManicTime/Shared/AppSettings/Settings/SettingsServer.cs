using System.Collections.Generic;
using System.Net;
using Finkit.ManicTime.Shared.Http;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared.AppSettings.Settings
{
    /// <summary>
    /// A sync server as the settings hold it. The password is stored protected for the current
    /// user; a stored token signs in with it, a user name with the user and password, else
    /// requests are anonymous.
    /// </summary>
    public class SettingsServer
    {
        public string Id { get; set; }

        public string Url { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public string AccessToken { get; set; }

        public bool IsSyncPaused { get; set; }

        /// <summary>
        /// Minutes between synchronizations; null for the default.
        /// </summary>
        public int? SyncInterval { get; set; }

        public bool PublishScreenshots { get; set; }

        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

        public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];

        [JsonIgnore]
        public IServerHttpCredentials Credentials =>
            AccessToken != null ? new OAuthCredentials(AccessToken)
            : Username != null ? new NtlmCredentials(new NetworkCredential(Username, Password == null ? null : new ProtectedSettingsStore().Resolve(Password)))
            : (IServerHttpCredentials)NoCredentials.Value;
    }
}
