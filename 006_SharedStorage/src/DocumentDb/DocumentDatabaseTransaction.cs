/*
 * Reads and writes typed documents inside one provider transaction. Each call looks up the
 * configuration for the document type in the shared mapper, converts between documents and rows,
 * delegates to the provider transaction, and copies the returned metadata back into the document.
 * Update and timestamp writes need the stored id, so a type with neither an id property nor an id
 * getter first has its id fetched through a metadata query. New timestamps come from the
 * configured CreateNewTimestamp callback, which receives the document's current timestamp. Commit,
 * rollback and dispose pass straight through to the provider transaction.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabaseTransaction : IDisposable, IDocumentUpdatable, IDocumentQueryable
    {
        /// <summary>
        /// SqlDocumentDatabase hands the same mapper to every transaction it creates, so Dispose
        /// releases only the provider transaction and never touches the mapper.
        /// </summary>
        private readonly DocumentDatabaseMapper _mapper;
        private readonly IDocumentDatabaseProviderTransaction _transaction;

        public DocumentDatabaseTransaction(IDocumentDatabaseProviderTransaction transaction, DocumentDatabaseMapper mapper)
        {
            _mapper = mapper;
            _transaction = transaction;
        }

        public void Dispose()
        {
            _transaction.Dispose();
        }

        public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            // Each row is mapped separately through RowToDocument, and the array keeps the order
            // in which the provider returned the rows.
            return (await _transaction.QueryAsync(_mapper.GetConfiguration<T>().DocumentType, query, cancellationToken).ConfigureAwait(false)).Select(r => _mapper.RowToDocument<T>(r)).ToArray();
        }

        public Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return _transaction.QueryMetadataAsync(_mapper.GetConfiguration<T>().DocumentType, query, cancellationToken);
        }

        public Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return _transaction.QueryTimestampsAsync(_mapper.GetConfiguration<T>().DocumentType, query, cancellationToken);
        }

        public Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return _transaction.CountAsync(_mapper.GetConfiguration<T>().DocumentType, query, cancellationToken);
        }

        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            var row = _mapper.DocumentToRow(document);
            // CreateNewTimestamp receives null because a new document has no stored timestamp yet;
            // a type with no callback gets null.
            var newTimestamp = GetNewTimestamp(configuration);

            // The sequence name lets the provider assign the id. The returned metadata carries the
            // id, key, update time and timestamp that were actually written.
            var metadata = await _transaction.CreateAsync(configuration.DocumentType, row, configuration.ActualSequenceName, newTimestamp, cancellationToken).ConfigureAwait(false);

            // The document is updated with that metadata, so the caller sees the assigned id and
            // timestamp.
            return _mapper.UpdateDocumentWithMetadata(document, metadata);
        }

        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            // The new timestamp is derived from the timestamp the document holds now. The provider
            // sends the row's metadata timestamp, when it is not null, as Timestamp and this value
            // as NewTimestamp.
            var newTimestamp = GetNewTimestamp(configuration, document);
            var row = _mapper.DocumentToRow(document);

            // A single instance document matches any row of its type, and other documents match by
            // key. SingleOrDefault throws if more than one row matches.
            if (configuration.Id == null && configuration.GetId == null)
            {
                var singleInstanceQuery = configuration.IsSingleInstanceDocument ? DocumentQuery.All : DocumentQuery.All.WithKeys(row.Metadata.Key);
                var singleInstanceMetadata = (await GetMetadataAsync<T>(singleInstanceQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                if (singleInstanceMetadata == null)
                {
                    // A missing row raises the same exception type that the provider raises when
                    // zero rows are updated, so callers can handle both cases in one place.
                    throw new DBConcurrencyException("Document not found ('" + configuration.DocumentType + "', " + row.Metadata.Id + ")");
                }

                // Only the id is replaced; the content, key, index, owner and timestamp stay as
                // the mapper produced them.
                row = new DocumentRow(row.Content, row.Metadata.WithId(singleInstanceMetadata.Id));
            }

            var metadata = await _transaction.UpdateAsync(configuration.DocumentType, row, newTimestamp, cancellationToken).ConfigureAwait(false);

            return _mapper.UpdateDocumentWithMetadata(document, metadata);
        }

        public async Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = _mapper.GetConfiguration<T>();
            var newTimestamp = GetNewTimestamp(configuration, document);

            // Without a CreateNewTimestamp callback there is no value to write, so the call fails
            // before it reaches the database.
            if (newTimestamp == null)
            {
                throw new InvalidOperationException("Cannot update timestamp because timestamp is not configured.");
            }
            
            // Only metadata is built here, because a timestamp update never sends document
            // content.
            var metadata = _mapper.CreateMetaData(document);

            // With no id property or id getter configured, the stored id is looked up first by key,
            // or for a single instance document as the only row of its type.
            if (configuration.Id == null && configuration.GetId == null)
            {
                var singleInstanceQuery = configuration.IsSingleInstanceDocument ? DocumentQuery.All : DocumentQuery.All.WithKeys(metadata.Key);
                var singleInstanceMetadata = (await GetMetadataAsync<T>(singleInstanceQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

                if (singleInstanceMetadata == null)
                {
                    throw new DBConcurrencyException($"Document not found ('{configuration.DocumentType}', {metadata.Id})");
                }

                metadata = metadata.WithId(singleInstanceMetadata.Id);
            }
            
            // The provider returns a copy of the metadata with the new update time and the new
            // timestamp.
            metadata = await _transaction.UpdateTimestampAsync(configuration.DocumentType, metadata, newTimestamp, cancellationToken).ConfigureAwait(false);

            return _mapper.UpdateDocumentWithMetadata(document, metadata);
        }

        public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            // The result is the count of rows the provider's delete removed.
            return _transaction.DeleteAsync(_mapper.GetConfiguration<T>().DocumentType, query, cancellationToken);
        }

        public Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken)
        {
            // A type with no sequence name yields null from the provider without a database call.
            return _transaction.GetCurrentSequenceValueAsync(_mapper.GetConfiguration<T>().ActualSequenceName, cancellationToken);
        }

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            return _transaction.CommitAsync(cancellationToken);
        }

        public Task RollbackAsync(CancellationToken cancellationToken)
        {
            return _transaction.RollbackAsync(cancellationToken);
        }

        /// <summary>
        /// This overload is for creation, where there is no existing timestamp to pass on.
        /// </summary>
        private string GetNewTimestamp<T>(DocumentConfiguration<T> configuration)
        {
            return configuration.CreateNewTimestamp?.Invoke(null);
        }

        private string GetNewTimestamp<T>(DocumentConfiguration<T> configuration, T document)
        {
            return configuration.CreateNewTimestamp?.Invoke(GetExistingTimestamp(configuration, document));
        }

        /// <summary>
        /// A configured Timestamp property wins over the GetTimestamp getter, and its value is
        /// turned into a string. With neither configured, or with a null document, the result is
        /// null.
        /// </summary>
        private string GetExistingTimestamp<T>(DocumentConfiguration<T> configuration, T document)
        {
            if (document == null)
            {
                return null;
            }

            return configuration.Timestamp != null ? configuration.Timestamp.GetValue(document).ToString() : configuration.GetTimestamp?.Invoke(document);
        }
    }
}
