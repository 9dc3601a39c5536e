/*
 * Stores tag combination lists as documents in the document database and announces each successful
 * create, update and delete on the saved-event observer. Each event pairs the list as it was
 * before the change with the list after it; the before value is null for a create and the after
 * value is null for a delete. Updates and deletes first read the stored list, so a list that is
 * missing is reported as a concurrency error on save and ignored on delete.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListDatabase : ITagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        private readonly IObserver<TagCombinationListSaved> _tagCombinationListSavedObserver;

        public TagCombinationListDatabase(
            DocumentDatabase documentDatabase,
            IObserver<TagCombinationListSaved> tagCombinationListSavedObserver)
        {
            _documentDatabase = documentDatabase;
            _tagCombinationListSavedObserver = tagCombinationListSavedObserver;

            // Registers the DTO under its document type. The id and timestamp live only in the
            // document metadata, not in the serialized body, and no sequence is kept. A new
            // timestamp is made by parsing the current one as a RandomSequence and formatting its
            // next value.
            _documentDatabase.Configure(
                DocumentConfiguration.Create<TagCombinationListDto>()
                    .SetDocumentType("TagSourceTagCombinationList")
                    .SetId(c => c.TagCombinationListId, serialize: false)
                    .DisableSequence()
                    .SetComputedTimestamp(
                        getTimestamp: c => c.Timestamp,
                        createNewTimestamp: t => RandomSequence.Parse(t).Next().Format())
                    .DoNotSerialize(c => c.Timestamp)
                    .SetUpdateDocumentMetadata((c, dm) =>
                    {
                        // Id and timestamp are restored from metadata because neither is
                        // serialized in the body. Convert.ToInt32 requires the stored id to be
                        // numeric.
                        c.TagCombinationListId = Convert.ToInt32(dm.Id);
                        c.Timestamp = dm.Timestamp;
                        return c;
                    }));
        }

        public async Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken)
        {
            var documents = await _documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false);
            // An empty store yields an empty array.
            return documents.Select(dto => dto.CreateTagCombinationList()).ToArray();
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
        {
            var documents = await _documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All.WithIds(tagCombinationListId.ToString()), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no document has the id and throws if more than one
            // matches.
            return documents.SingleOrDefault()?.CreateTagCombinationList();
        }

        public async Task<TagCombinationList> SaveTagCombinationListAsync(
            TagCombinationList tagCombinationList,
            CancellationToken cancellationToken)
        {
            TagCombinationList existing = null;
            var dto = TagCombinationListDto.CreateDto(tagCombinationList);
            TagCombinationListDto saved;
            // A null timestamp marks a list that was never stored, so it is created; a list with a
            // timestamp is updated only after it is confirmed to still exist.
            if (tagCombinationList.Timestamp == null)
            {
                saved = await _documentDatabase.CreateAsync(dto, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The fetched copy becomes the before value in the saved event. A missing list is
                // reported rather than being recreated by the update.
                existing = await GetTagCombinationListAsync(tagCombinationList.TagCombinationListId, cancellationToken).ConfigureAwait(false);
                if (existing == null)
                    throw new DBConcurrencyException(
                        "TagCombination not found");

                saved = await _documentDatabase.UpdateAsync(dto, cancellationToken).ConfigureAwait(false);
            }

            // If the store returns null, both the event's after value and the method's result are
            // null.
            var savedTagCombinationList = saved?.CreateTagCombinationList();
            // The event is raised only after the store call returns. An exception from the create
            // or update means no event is raised.
            _tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, savedTagCombinationList));
            return savedTagCombinationList;
        }

        public async Task DeleteTagCombinationListAsync(
            int tagCombinationListId,
            CancellationToken cancellationToken)
        {
            // Reading first supplies the timestamp for the delete filter and the before value for
            // the event.
            var existing = await GetTagCombinationListAsync(
                tagCombinationListId,
                cancellationToken).ConfigureAwait(false);
            if (existing == null)
                // DocumentDatabase doesn't error on no delete documents.
                return;

            // Filtering on both id and the timestamp just read means a list changed after that
            // read does not match.
            var query =
                DocumentQuery
                    .All
                    .WithIds(tagCombinationListId.ToString())
                    .WithTimestamp(existing.Timestamp.Format());
            var deletedCount = await _documentDatabase.DeleteAsync<TagCombinationListDto>(query, cancellationToken).ConfigureAwait(false);
            // The delete event, whose after value is null, is raised only when exactly one
            // document was removed; a count of zero is silent.
            if (deletedCount == 1)
            {
                _tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, null));
            }
        }
    }
}
