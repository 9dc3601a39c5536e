using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Profiling;
using Shared.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Storage.SslCertificates
{
    public class SslCertificateExceptionDatabase
        : ISslCertificateExceptionDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            // Documents use the thumbprint as id, so there is at most one exception per
            // certificate. Each write stores the next value after the current timestamp, and the
            // timestamp is kept only in metadata, never in the body.
            _documentDatabase.Configure(DocumentConfiguration.Create<SslCertificateExceptionDto>()
                .SetDocumentType("SslCertificateException")
                .SetId(c => c.CertificateThumbprint)
                .DisableSequence()
                .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                .SetUpdateDocumentMetadata((ct, dm) =>
                {
                    ct.CertificateThumbprint = dm.Id;
                    ct.Timestamp = dm.Timestamp;
                    ct.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return ct;
                }));
        }

        public async Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Get"))
            {
                var sslCertificateExceptionsDto = await _documentDatabase.GetAsync<SslCertificateExceptionDto>(
                    DocumentQuery.All.WithIds(new[] { certificateThumbprint }), cancellationToken
                ).ConfigureAwait(false);
                // Ids are unique, so at most one match is possible; null when the thumbprint is
                // unknown.
                return sslCertificateExceptionsDto.Select(c => c.CreateSslCertificateException()).SingleOrDefault();
            }
        }

        public async Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SslCertificateExceptionDatabase.Save"))
            {
                var sslCertificateExceptionDto = SslCertificateExceptionDto.CreateFromSslCertificateException(sslCertificateException);
                // A null timestamp creates a new document; otherwise the existing one is updated
                // with the timestamp it was read with.
                var savedSslCertificateExceptionDto = sslCertificateException.Timestamp == null
                    ? await _documentDatabase.CreateAsync(sslCertificateExceptionDto, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.UpdateAsync(sslCertificateExceptionDto, cancellationToken).ConfigureAwait(false);

                return savedSslCertificateExceptionDto.CreateSslCertificateException();
            }
        }
    }
}
