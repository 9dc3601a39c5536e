using System.Collections.Generic;
using System.Threading;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// The headers every request to a server carries before the server's own default headers: the
    /// program's name and version, and this device's environment id (the home of the timelines the
    /// device publishes).
    /// </summary>
    public class ServerHttpHeaders
    {
        public const string ClientEnvironmentIdHeader = "X-Client-EnvironmentId";

        private readonly IDeviceInfoReader _deviceInfoReader;

        public ServerHttpHeaders(IDeviceInfoReader deviceInfoReader)
        {
            _deviceInfoReader = deviceInfoReader;
        }

        public KeyValuePair<string, string>[] DefaultRequestHeaders => new[]
        {
            new KeyValuePair<string, string>("User-Agent", SystemInfo.Current.ApplicationName + "/" + SystemInfo.Current.ApplicationVersion),
            new KeyValuePair<string, string>(ClientEnvironmentIdHeader, _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result.EnvironmentId)
        };
    }
}
