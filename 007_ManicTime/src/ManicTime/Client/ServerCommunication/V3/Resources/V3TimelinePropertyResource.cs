/*
 * A single name/value string pair from a timeline's Properties array.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
  public class V3TimelinePropertyResource
  {
    public string Name { get; set; }
    public string Value { get; set; }
  }
}
