using System.Collections.Generic;
using Finkit.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The headers every request to a server carries before the server's own default headers: the
    /// program's name and version.
    /// </summary>
    public class ServerHttpHeaders
    {
        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; } =
        {
            new KeyValuePair<string, string>("User-Agent", SystemInfo.Current.ApplicationName + "/" + SystemInfo.Current.ApplicationVersion)
        };
    }
}
