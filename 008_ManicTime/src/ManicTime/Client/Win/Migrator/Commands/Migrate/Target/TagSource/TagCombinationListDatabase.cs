using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
  public class TagCombinationListDatabase
  {
    private readonly DocumentDatabase _documentDatabase;

    public TagCombinationListDatabase(DocumentDatabase documentDatabase)
    {
      _documentDatabase = documentDatabase;

      // Configuration runs in the constructor, so each instance registers the document shape
      // before any save.
      _documentDatabase.Configure(
        DocumentConfiguration
        .Create<TagCombinationListDto>()
        .WithName("")
        .WithKey(x => x.TagCombinationListId, false)
        .IndexPrimaryKey()
        .IndexBy(x => x.CacheTimestamp, value => value.Trim().ToLowerInvariant().Normalize())
        .WithTimestamp(x => x.Timestamp)
        .WithMetadata(
          (dto, metadata) =>
          {
            // Keys are parsed as integers; a non-numeric key throws here. Example: key "42" sets
            // the id to 42.
            var id = Convert.ToInt32(metadata.Key);
            dto.TagCombinationListId = id;
            // The timestamp comes from storage metadata, overwriting whatever the document held.
            dto.Timestamp = metadata.Timestamp;
            return dto;
          }));
    }

    public async Task<TagCombinationListDto> SaveTagCombinationListAsync(TagCombinationListDto tagCombinationListDto, CancellationToken cancellationToken)
    {
      // Returns the document as created by storage, not the passed-in instance.
      var createdDocument = await _documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
      return createdDocument;
    }
  }
}
