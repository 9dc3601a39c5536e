namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// How the host process runs: as an application or as a Windows service.
    /// </summary>
    public enum HostEnvironmentType
    {
        Application,
        WindowsService
    }
}
