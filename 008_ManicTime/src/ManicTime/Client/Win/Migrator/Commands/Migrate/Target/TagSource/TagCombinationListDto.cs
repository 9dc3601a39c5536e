/*
 * Data shapes for a saved tag combination list: a list with its id, timestamps and combinations,
 * where each combination pairs tags with notes in read-only fields set by the constructor.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
  public class TagCombinationListDto
  {
    public int TagCombinationListId { get; set; }
    /// <summary>
    /// TagCombinationListDatabase keeps this out of the stored body and refills it from document
    /// metadata.
    /// </summary>
    public string Timestamp { get; set; }
    public string CacheTimestamp { get; set; }
    public TagCombinationDto[] TagCombinations { get; set; }
  }

  public class TagCombinationDto
  {
    private readonly string[] _tags;
    private readonly string _notes;

    public string[] Tags
    {
      get { return _tags; }
    }

    public string Notes
    {
      get { return _notes; }
    }

    public TagCombinationDto(string[] tags, string notes)
    {
      _tags = tags;
      _notes = notes;
    }
  }
}
