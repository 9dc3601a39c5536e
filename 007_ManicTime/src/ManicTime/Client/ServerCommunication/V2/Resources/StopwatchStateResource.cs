/*
 * Holds a stopwatch start time with its UTC offset, plus free-text tags and notes, nested inside
 * ClientStateResource.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class StopwatchStateResource
  {
    public DateTimeOffset StartTime { get; set; }
    public string Tags { get; set; }
    public string Notes { get; set; }
  }
}
