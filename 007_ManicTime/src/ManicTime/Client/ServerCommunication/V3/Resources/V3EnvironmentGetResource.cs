/*
 * Read-side view of a timeline environment, built from the storage TimelineEnvironment by Create.
 */
using Shared.Storage.Timelines.Diagnostics;
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3EnvironmentGetResource
  {
    public string DeviceDisplayName { get; set; }
    public DateTimeOffset UpdatedUtcTime { get; set; }
    public string TimeStamp { get; set; }
    public V3EnvironmentResource Environment { get; set; }

    /// <summary>
    /// Copies the display name and update time, turns Timestamp into text with ToString and
    /// converts the nested environment. A null argument throws NullReferenceException.
    /// </summary>
    public static V3EnvironmentGetResource Create(TimelineEnvironment t)
    {
      return new V3EnvironmentGetResource
      {
        DeviceDisplayName = t.DeviceDisplayName,
        UpdatedUtcTime = t.UpdatedUtcTime,
        TimeStamp = t.Timestamp.ToString(),
        Environment = V3EnvironmentResource.Create(t.Environment)
      };
    }
  }
}
