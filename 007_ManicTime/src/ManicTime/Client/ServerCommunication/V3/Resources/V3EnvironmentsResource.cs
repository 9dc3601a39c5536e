/*
 * Wrapper for a list of environment views.
 */
using Shared.Storage.Timelines.Diagnostics;
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3EnvironmentsResource
  {
    public V3EnvironmentGetResource[] Environments { get; set; }

    /// <summary>
    /// Runs each TimelineEnvironment through V3EnvironmentGetResource.Create in order. An empty
    /// input gives an empty array, and a null input makes Select throw.
    /// </summary>
    public static V3EnvironmentsResource Create(TimelineEnvironment[] timelineEnvironments)
    {
      return new V3EnvironmentsResource
      {
        Environments = timelineEnvironments.Select(V3EnvironmentGetResource.Create).ToArray()
      };
    }
  }
}
