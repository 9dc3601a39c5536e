/*
 * Update progress record for one timeline, keyed by id and key, with an integer timestamp, an
 * offset-aware time and an in-progress flag.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2UpdateStateResource
  {
    public string TimelineId { get; set; }
    public string TimelineKey { get; set; }
    public string UpdateKey { get; set; }
    public string UpdateData { get; set; }
    public int UpdateTimestamp { get; set; }
    public DateTimeOffset UpdateUtcTime { get; set; }
    public bool IsUpdating { get; set; }
  }
}
