namespace Finkit.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// Environment id and device name, held as given.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }

        public string EnvironmentId { get; }

        public string DeviceName { get; }
    }
}
