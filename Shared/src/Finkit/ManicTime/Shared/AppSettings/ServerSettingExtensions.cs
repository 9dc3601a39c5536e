using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.AppSettings.Settings;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public static class ServerSettingExtensions
    {
        /// <summary>
        /// The server the client syncs with, as the settings store it (the migrator writes it
        /// there); null when there is none.
        /// </summary>
        public static SettingsServer GetServer(this IGlobalAppSettingsSnapshot snapshot)
        {
            return snapshot.Get<SettingsServer>(DynamicSettingKeys.TagSource_Migration_AssignedByUserVersion);
        }

        /// <summary>
        /// The sync server and the other servers the settings hold, those with an http or https
        /// address.
        /// </summary>
        public static IEnumerable<SettingsServer> GetAllValidServers(this IGlobalAppSettingsSnapshot snapshot)
        {
            return new[] { snapshot.GetServer() }
                .Concat(snapshot.GetArray<SettingsServer>(DynamicSettingKeys.TagSource_Migration_AssignedByAutomationVersion))
                .Where(s => Uri.TryCreate(s?.Url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps));
        }
    }
}
