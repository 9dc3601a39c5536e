/*
 * Pairs a timeline's specific type name with its generic type name.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class V2TimelineTypeResource
  {
    public string TypeName { get; set; }
    public string GenericTypeName { get; set; }
  }
}
