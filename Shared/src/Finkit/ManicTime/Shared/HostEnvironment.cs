namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// What kind of process hosts the code; a host that runs as a service sets it at start.
    /// </summary>
    public static class HostEnvironment
    {
        public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Application;
    }
}
