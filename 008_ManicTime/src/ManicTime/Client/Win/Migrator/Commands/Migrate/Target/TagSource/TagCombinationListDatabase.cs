using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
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
      // before any save. The id comes from the list itself and is never generated; the timestamp
      // is kept in metadata only, each write advances it, and it is restored onto the dto when
      // read.
      _documentDatabase.Configure(
        DocumentConfiguration
        .Create<TagCombinationListDto>()
        .SetDocumentType("TagSourceTagCombinationList")
        .SetId(x => x.TagCombinationListId, false)
        .DisableSequence()
        .SetComputedTimestamp(x => x.Timestamp, t => RandomSequence.Parse(t).Next().Format())
        .DoNotSerialize(x => x.Timestamp)
        .SetUpdateDocumentMetadata(
          (dto, metadata) =>
          {
            // Ids are parsed as integers; a non-numeric id throws here. Example: id "42" sets
            // the id to 42.
            var id = Convert.ToInt32(metadata.Id);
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
