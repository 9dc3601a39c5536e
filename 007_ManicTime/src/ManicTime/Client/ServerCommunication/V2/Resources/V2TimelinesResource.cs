/*
 * Wraps the timeline array returned by the V2 timelines query in ServerApiV2.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2TimelinesResource
  {
    public V2TimelineResource[] Timelines { get; set; }
  }
}
