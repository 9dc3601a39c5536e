/*
 * Stores timeline alert rules as documents in a document database and turns them back into rule
 * DTOs. The constructor registers the document mapping, and GetAllAsync, SaveAsync and DeleteAsync
 * then go through that mapping. Each successful save or delete pushes a TimelineAlertsUpdated
 * message, keyed by alert id, to the injected observer so subscribers learn of the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<TimelineAlertsUpdated> _timelineAlertsUpdatedObserver;

        public TimelineAlertsDatabase(DocumentDatabase documentDatabase, IObserver<TimelineAlertsUpdated> timelineAlertsUpdatedObserver)
        {
            _documentDatabase = documentDatabase;
            _timelineAlertsUpdatedObserver = timelineAlertsUpdatedObserver;

            // Registers how rule documents are stored. The alert id is the document id, and
            // Timestamp is not serialized but computed from the stored timestamp string. After a
            // write, the document's metadata (the id parsed to an int, the timestamp and the
            // updated time) is copied back onto the document object.
            _documentDatabase.Configure<TimelineAlertRuleDocument>(
                DocumentConfiguration
                    .Create<TimelineAlertRuleDocument>()
                    .SetDocumentType("TimelineAlert")
                    .SetId(d => d.TimelineAlertId, false)
                    .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                    .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
                    .DoNotSerialize(d => d.Timestamp)
                    .SetUpdateDocumentMetadata((d, dm) => d.SetMetadata(Convert.ToInt32(dm.Id), dm.Timestamp, dm.UpdatedUtcTime)));
        }

        public async Task<TimelineAlertRuleDto[]> GetAllAsync(CancellationToken cancellationToken)
        {
            return (await _documentDatabase
                    .GetAsync<TimelineAlertRuleDocument>(DocumentQuery.All, cancellationToken)
                    .ConfigureAwait(false))
                .Select(CreateFromDocument)
                .ToArray();
        }

        public async Task<TimelineAlertRuleDto> SaveAsync(TimelineAlertRuleDto timelineAlertRule, CancellationToken cancellationToken)
        {
            // An id of 0 marks a rule that has never been stored, so it is created; any other id
            // is treated as an existing document and updated.
            var document = timelineAlertRule.Key.TimelineAlertId == 0
                ? await _documentDatabase
                    .CreateAsync(new TimelineAlertRuleDocument(timelineAlertRule), cancellationToken)
                    .ConfigureAwait(false)
                : await _documentDatabase
                    .UpdateAsync(new TimelineAlertRuleDocument(timelineAlertRule), cancellationToken)
                    .ConfigureAwait(false);

            var result = CreateFromDocument(document);
            // The message holds one entry, the saved rule under its id. It is built from the
            // document returned by the database, so it carries the id and timestamp assigned on
            // write.
            _timelineAlertsUpdatedObserver.OnNext(new TimelineAlertsUpdated(new Dictionary<int, TimelineAlertRuleDto?>()
            {
                {document.TimelineAlertId, result}
            }));
            return result;
        }

        public async Task DeleteAsync(int timelineAlertId, CancellationToken cancellationToken)
        {
            var query = DocumentQuery.All.WithIds(timelineAlertId.ToString());
            var deleteCount = await _documentDatabase.DeleteAsync<TimelineAlertRuleDocument>(query, cancellationToken).ConfigureAwait(false);
            // A count of zero means no document with that id was removed. The exception is raised
            // before notifying, so no update message is sent in that case.
            if (deleteCount == 0)
                throw new System.Data.DBConcurrencyException($"TimelineAlert {timelineAlertId} not deleted.");

            _timelineAlertsUpdatedObserver.OnNext(new TimelineAlertsUpdated(new Dictionary<int, TimelineAlertRuleDto?>()
            {
                {timelineAlertId, null}
            }));
        }

        private TimelineAlertRuleDto CreateFromDocument(TimelineAlertRuleDocument document)
        {
            return new TimelineAlertRuleDto(
                new TimelineAlertKeyDto(document.TimelineAlertId, document.TimelineKey, document.TimelineType, document.DefaultColor, document.DefaultDisplayName, document.GroupKey, document.GroupListKey),
                document.LimitSeconds,
                document.InAdvanceNotifyLimitSeconds,
                document.Notify,
                document.Timestamp,
                document.UpdatedUtcTime);
        }
    }
}
