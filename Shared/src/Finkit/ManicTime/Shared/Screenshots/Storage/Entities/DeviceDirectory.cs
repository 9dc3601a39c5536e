namespace Finkit.ManicTime.Shared.Screenshots.Storage.Entities
{
    /// <summary>
    /// The folder of one device's (storage id's) capture days.
    /// </summary>
    public class DeviceDirectory
    {
        public string Directory { get; private set; }

        public DeviceDirectory(string directory)
        {
            Directory = directory;
        }
    }
}
