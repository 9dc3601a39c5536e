using System;
using System.Collections.Generic;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Server features and the server version that brought each; a server whose version is not
    /// known has none of them.
    /// </summary>
    public static class ServerFeatures
    {
        public const string ServerTagTimeline = nameof(ServerTagTimeline);
        public const string CreateServerTagTimeline = nameof(CreateServerTagTimeline);
        public const string ScreenshotRequireTimeline = nameof(ScreenshotRequireTimeline);

        private static readonly Dictionary<string, Version> MinServerVersions = new Dictionary<string, Version>
        {
            { ServerTagTimeline, new Version(4, 0) },
            { CreateServerTagTimeline, new Version(4, 3) },
            { ScreenshotRequireTimeline, new Version(4, 5) },
        };

        public static Version GetMinServerVersionForFeature(string feature)
        {
            return MinServerVersions[feature];
        }

        public static bool SupportsFeature(string feature, Version serverVersion)
        {
            return serverVersion != null && serverVersion >= MinServerVersions[feature];
        }
    }
}
