/*
 * Flat wire copy of a SystemEnvironment's descriptive strings, including its environment id.
 */
using Finkit.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3EnvironmentResource
  {
    public string Application { get; set; }
    public string DeviceAddress { get; set; }
    public string DeviceName { get; set; }
    public string DeviceSystemName { get; set; }
    public string DotNet { get; set; }
    public string EnvironmentId { get; set; }
    public string OperatingSystem { get; set; }

    /// <summary>
    /// Copies all seven properties one by one without checking e for null;
    /// V3EnvironmentGetResource.Create calls it for the nested environment.
    /// </summary>
    public static V3EnvironmentResource Create(SystemEnvironment e)
    {
      return new V3EnvironmentResource
      {
        Application = e.Application,
        DeviceAddress = e.DeviceAddress,
        DeviceName = e.DeviceName,
        DeviceSystemName = e.DeviceSystemName,
        DotNet = e.DotNet,
        EnvironmentId = e.EnvironmentId,
        OperatingSystem = e.OperatingSystem
      };
    }
  }
}
