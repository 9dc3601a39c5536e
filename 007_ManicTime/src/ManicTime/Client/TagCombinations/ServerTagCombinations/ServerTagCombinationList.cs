/*
 * Holds a tag combination response from the server: its entity tag and its combination strings.
 * The shared NoChanges instance, with both values null, is compared by reference to mean the local
 * copy is current.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagCombinationList
  {
    public static readonly ServerTagCombinationList NoChanges = new ServerTagCombinationList(null, null);

    public ServerTagCombinationList(string eTag, string[] tagCombinations)
    {
      ETag = eTag;
      TagCombinations = tagCombinations;
    }

    public string ETag { get; }
    public string[] TagCombinations { get; }
  }
}
