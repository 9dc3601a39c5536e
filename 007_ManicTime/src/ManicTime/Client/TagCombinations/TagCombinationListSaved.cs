/*
 * Reports a save of a tag combination list with the versions before and after it. The id comes
 * from the before version, or from the after version when the before version is null, as when a
 * list is saved for the first time.
 */
namespace ManicTime.Client.TagCombinations
{
  public class TagCombinationListSaved
  {
    public TagCombinationListSaved(TagCombinationList tagCombinationListBeforeSave, TagCombinationList tagCombinationListAfterSave)
    {
      TagCombinationListBeforeSave = tagCombinationListBeforeSave;
      TagCombinationListAfterSave = tagCombinationListAfterSave;
    }

    public int TagCombinationListId => TagCombinationListBeforeSave?.TagCombinationListId ?? TagCombinationListAfterSave.TagCombinationListId;

    public TagCombinationList TagCombinationListBeforeSave { get; }

    public TagCombinationList TagCombinationListAfterSave { get; }
  }
}
