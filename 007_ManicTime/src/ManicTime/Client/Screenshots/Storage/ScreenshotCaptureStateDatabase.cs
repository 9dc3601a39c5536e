/*
 * Keeps one sequence counter per user and environment pair for screenshot capture, stored as a
 * document in a document database. The constructor first registers the DTO type with the database:
 * how its id is built, how its timestamp is derived, and how stored metadata flows back into it.
 * IncrementSequenceAsync reads the pair's document, adds one and creates or updates it.
 * GetSequenceAsync only reads. Callers get immutable ScreenshotSequenceDocument values, while the
 * internal DTO carries the stored timestamp from the read to the write.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Screenshots.Storage
{
    public class ScreenshotCaptureStateDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public ScreenshotCaptureStateDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // Each user and environment pair maps to one document id through ComputeId. The second
            // timestamp lambda parses the current timestamp string as a RandomSequence, advances
            // it with Next and formats it. After a save, the metadata callback copies the
            // database's timestamp onto the DTO. Built-in sequence numbering is disabled here, and
            // the document type name is fixed.
            _documentDatabase.Configure<ScreenshotSequenceDocumentDto>(DocumentConfiguration
                .Create<ScreenshotSequenceDocumentDto>()
                .SetComputedId(d => ComputeId(d.UserId, d.EnvironmentId))
                .SetComputedTimestamp(t => t.Timestamp, t => Shared.Storage.RandomSequence.Parse(t).Next().Format())
                .SetUpdateDocumentMetadata((e, dm) =>
                {
                    e.Timestamp = dm.Timestamp;
                    return e;
                })
                .DisableSequence()
                .SetDocumentType("ScreenshotCaptureState")
            );
        }

        public async Task<ScreenshotSequenceDocument> IncrementSequenceAsync(int? userId, string environmentId, CancellationToken cancellationToken)
        {
            // Looks the document up by its computed id; only the first result is used.
            var documents = await _documentDatabase.GetAsync<ScreenshotSequenceDocumentDto>(DocumentQuery.All.WithIds(ComputeId(userId, environmentId)), cancellationToken).ConfigureAwait(false);
            var existingSequence = documents.FirstOrDefault();
            // For example, a stored Sequence of 4 gives 5, and a pair with no document gives 1, so
            // the first number handed out is 1.
            var sequence = existingSequence != null ? existingSequence.Sequence + 1 : 1;
            // Carrying the stored Timestamp over gives the computed-timestamp step the current
            // value to advance; for a new document it is null.
            var documentToSave = new ScreenshotSequenceDocumentDto(userId, environmentId, sequence) { Timestamp = existingSequence?.Timestamp };

            // A missing document is created and an existing one is updated.
            if (existingSequence == null)
            {
                await _documentDatabase.CreateAsync(documentToSave, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _documentDatabase.UpdateAsync(documentToSave, cancellationToken).ConfigureAwait(false);
            }

            // Returns the number that was just saved, so the caller gets the incremented value.
            return documentToSave.CreateDocument();
        }

        public async Task<ScreenshotSequenceDocument> GetSequenceAsync(int? userId, string environmentId, CancellationToken cancellationToken)
        {
            var documents = await _documentDatabase.GetAsync<ScreenshotSequenceDocumentDto>(DocumentQuery.All.WithIds(ComputeId(userId, environmentId)), cancellationToken).ConfigureAwait(false);
            var sequence = documents.FirstOrDefault();

            // Null when the pair has no document yet; unlike IncrementSequenceAsync, nothing is
            // created here.
            return sequence?.CreateDocument();
        }

        /// <summary>
        /// For example, user 7 and environment "abc" give "7;abc", and a null user gives ";abc".
        /// </summary>
        private string ComputeId(int? userId, string environmentId)
        {
            return $"{userId};{environmentId}";
        }
    }

    public class ScreenshotSequenceDocument
    {
        public int? UserId { get; }
        public string EnvironmentId { get; }
        public long Sequence { get; }

        public ScreenshotSequenceDocument(int? userId, string environmentId, long sequence)
        {
            UserId = userId;
            EnvironmentId = environmentId;
            Sequence = sequence;
        }

        /// <summary>
        /// The DTO built here has no Timestamp, because this type does not carry one.
        /// </summary>
        internal ScreenshotSequenceDocumentDto CreateDto()
        {
            return new ScreenshotSequenceDocumentDto(UserId, EnvironmentId, Sequence);
        }
    }

    /// <summary>
    /// Sequence and Timestamp are settable so the database's metadata callback can write the
    /// timestamp back after a save.
    /// </summary>
    internal class ScreenshotSequenceDocumentDto
    {
        public int? UserId { get; }
        public string EnvironmentId { get; }
        public long Sequence { get; set; }
        public string Timestamp { get; set; }

        public ScreenshotSequenceDocumentDto(int? userId, string environmentId, long sequence)
        {
            UserId = userId;
            EnvironmentId = environmentId;
            Sequence = sequence;
        }

        internal ScreenshotSequenceDocument CreateDocument()
        {
            return new ScreenshotSequenceDocument(UserId, EnvironmentId, Sequence);
        }
    }
}
