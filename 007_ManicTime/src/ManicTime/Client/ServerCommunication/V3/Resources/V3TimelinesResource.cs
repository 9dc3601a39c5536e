/*
 * Wraps the array of V3 timeline descriptions.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3TimelinesResource
  {
    public V3TimelineResource[] Timelines { get; set; }
  }
}
