/*
 * List of tag combination strings with links; ServerApiV2 both reads and posts this shape.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
  public class TagCombinationListResource
  {
    public string[] TagCombinations { get; set; }

    public V2Link[] Links { get; set; }
  }
}
