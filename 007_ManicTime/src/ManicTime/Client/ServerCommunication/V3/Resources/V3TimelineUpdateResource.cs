/*
 * Pairs an offset-aware update time with the environment tied to that update.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3TimelineUpdateResource
  {
    public DateTimeOffset UpdatedUtcTime { get; set; }
    public V3SystemEnvironment Environment { get; set; }
  }
}
