/*
 * Stores report records as documents through SqlDocumentDatabase and turns them back into
 * SqlReport values. Configure registers the ReportDto mapping and must run first, because every
 * other method uses the stored _documentDatabase. Reads go through the report name index or
 * through the computed key of name and publish key. Writes run inside a transaction and use the
 * timestamp for optimistic concurrency, and each write produces a new timestamp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Keeps the reports of a report database as "Report" documents in that database: the id is
    /// the report id the report's rows are stored under, the key is report name and timeline
    /// publish key, the timestamp is the report's timestamp.
    /// </summary>
    public class SqlReportingDatabase
    {
        /// <summary>
        /// Set only by Configure; it is null until then, so earlier calls throw.
        /// </summary>
        private SqlDocumentDatabase _documentDatabase;

        /// <summary>
        /// Called once by the report database that owns the documents, before any other call.
        /// </summary>
        public void Configure(SqlDocumentDatabase documentDatabase)
        {
            // Timestamps are kept out of the serialized body and computed on each write: a new
            // RandomSequence for a new document, else the parsed current one advanced with Next.
            // SetUpdateDocumentMetadata copies the stored id, timestamp and update time back onto
            // the returned DTO.
            documentDatabase.Configure(DocumentConfiguration.Create<ReportDto>()
                .SetDocumentType("Report")
                .SetId(r => r.ReportId)
                .SetComputedKey(r => ReportDto.GetComputedKey(r.ReportName, r.TimelinePublishKey))
                .SetIndex(r => r.ReportName, true)
                .DoNotSerialize(r => r.Timestamp)
                .SetComputedTimestamp(r => r.Timestamp, t => (t == null ? RandomSequence.CreateNew() : RandomSequence.Parse(t).Next()).Format())
                .SetUpdatedUtcTime(r => r.UpdatedUtcTime)
                .SetUpdateDocumentMetadata((r, dm) =>
                {
                    // Document ids are strings; the report id is their int form.
                    r.ReportId = Convert.ToInt32(dm.Id);
                    r.Timestamp = dm.Timestamp;
                    r.UpdatedUtcTime = dm.UpdatedUtcTime;
                    return r;
                }));
            _documentDatabase = documentDatabase;
        }

        public async Task<SqlReport[]> GetReportsAsync(IDatabaseQueryable queryable, string reportName, CancellationToken cancellationToken)
        {
            // Returns all reports under this name, found through the name index.
            return (await _documentDatabase.GetAsync<ReportDto>(queryable, DocumentQuery.All.WithIndex(reportName), cancellationToken).ConfigureAwait(false))
                .Select(CreateSqlReport)
                .ToArray();
        }

        public async Task<SqlReport> GetReportAsync(IDatabaseQueryable queryable, string reportName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            // SingleOrDefault gives null when no document has the key and throws if more than one
            // does.
            return (await _documentDatabase.GetAsync<ReportDto>(queryable, DocumentQuery.All.WithKeys(ReportDto.GetComputedKey(reportName, timelinePublishKey)), cancellationToken).ConfigureAwait(false))
                .Select(CreateSqlReport)
                .SingleOrDefault();
        }

        /// <summary>
        /// Unknown publish keys are left out.
        /// </summary>
        public async Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseQueryable queryable, string reportName, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            var result = new Dictionary<int, string>();
            // Duplicate keys are removed first, and keys go in batches of 100 per metadata query.
            // Only metadata is read, and the publish key is recovered from each stored key.
            foreach (var batch in timelinePublishKeys.Distinct().Batch(100))
            {
                (await _documentDatabase.GetMetadataAsync<ReportDto>(queryable, DocumentQuery.All.WithKeys(batch.Select(k => ReportDto.GetComputedKey(reportName, k)).ToArray()), cancellationToken).ConfigureAwait(false))
                    .Each(m => result.Add(Convert.ToInt32(m.Id), ReportDto.GetTimelinePublishKeyFromComputedKey(m.Key)));
            }
            return result;
        }

        /// <summary>
        /// Creates the report when no timestamp is given, else updates it if it still has that
        /// timestamp (DBConcurrencyException otherwise). Returns it with its new timestamp.
        /// </summary>
        public async Task<SqlReport> UpdateReportAsync(IDatabaseTransaction transaction, RandomSequence subscriptionPosition, DateTime updatedUtcTime,
            string subscriptionKey, string reportName, string timelinePublishKey, string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // The sequences are formatted to strings; a null subscription position stays null.
            var report = new ReportDto
            {
                SubscriptionKey = subscriptionKey,
                ReportName = reportName,
                TimelineKey = timelineKey,
                TimelinePublishKey = timelinePublishKey,
                SubscriptionPosition = subscriptionPosition?.Format(),
                UpdatedUtcTime = updatedUtcTime,
                Timestamp = timestamp?.Format()
            };

            // With no timestamp the report is new, and the returned DTO carries its stored id and
            // first timestamp.
            if (timestamp == null)
                return CreateSqlReport(await _documentDatabase.CreateAsync(transaction, report, cancellationToken).ConfigureAwait(false));

            // An update needs the existing report id, which is read in the same transaction. A
            // missing report is reported as a concurrency conflict.
            var existing = await GetReportAsync(transaction, reportName, timelinePublishKey, cancellationToken).ConfigureAwait(false)
                ?? throw new DBConcurrencyException($"Report '{ReportDto.GetComputedKey(reportName, timelinePublishKey)}' not found.");
            report.ReportId = existing.ReportId;
            // The caller's timestamp stays on the DTO for the update to check.
            return CreateSqlReport(await _documentDatabase.UpdateAsync(transaction, report, cancellationToken).ConfigureAwait(false));
        }

        public async Task DeleteReportAsync(IDatabaseTransaction transaction, int reportId, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            // Matches both id and timestamp, so a deleted report and a changed one both give a
            // count other than 1 and throw.
            if (await _documentDatabase.DeleteAsync<ReportDto>(transaction, DocumentQuery.All.WithIds(reportId.ToString()).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Report {reportId} not found.");
        }

        private static SqlReport CreateSqlReport(ReportDto dto)
        {
            // The timestamp is parsed unconditionally, while a null subscription position maps to
            // null.
            return new SqlReport(dto.ReportId, new Report(
                dto.SubscriptionKey,
                dto.ReportName,
                dto.TimelineKey,
                dto.TimelinePublishKey,
                dto.SubscriptionPosition == null ? null : RandomSequence.Parse(dto.SubscriptionPosition),
                dto.UpdatedUtcTime,
                RandomSequence.Parse(dto.Timestamp)));
        }
    }
}
