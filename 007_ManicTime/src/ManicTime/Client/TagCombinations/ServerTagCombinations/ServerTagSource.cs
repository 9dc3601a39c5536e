/*
 * The fixed list id under which the server's tag combination list is stored locally.
 */
namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
  public class ServerTagSource
  {
    public static readonly int TagCombinationListId = 1;
  }
}
