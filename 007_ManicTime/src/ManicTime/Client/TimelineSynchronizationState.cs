/*
 * Immutable snapshot of one side of a timeline, local or remote, as read by
 * TimelineSynchronizationService on each batch. The service compares the two sides' last public
 * change ids and their sequences to choose between pulling, pushing and publishing private
 * changes. It checks one side's garbage-collected id against the other side's last public id, and
 * requires matching home environments. The local side must not be the master unless the direction
 * is LocalToRemote, and the remote side's protocol must not be Activities.
 */
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
    public class TimelineSynchronizationState
    {
        public string TimelineKey { get; }
        public string TimelineName { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public ChangeLogSchemaType SchemaType { get; }
        public RandomSequence LastPublicChangeId { get; }
        /// <summary>
        /// Only consulted when the last public ids match: zero means nothing remains to publish.
        /// </summary>
        public int PrivateChangeCount { get; }
        public RandomSequence LastGarbageCollectedChangeId { get; }
        public bool IsMaster { get; }
        public TimelineUpdateProtocol? UpdateProtocol { get; }

        public TimelineSynchronizationState(
            string timelineKey,
            string timelineName,
            SystemEnvironment homeEnvironment,
            ChangeLogSchemaType schemaType,
            RandomSequence lastPublicChangeId,
            int privateChangeCount,
            RandomSequence lastGarbageCollectedChangeId,
            bool isMaster,
            TimelineUpdateProtocol? updateProtocol)
        {
            TimelineKey = timelineKey;
            TimelineName = timelineName;
            HomeEnvironment = homeEnvironment;
            SchemaType = schemaType;
            LastPublicChangeId = lastPublicChangeId;
            PrivateChangeCount = privateChangeCount;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            IsMaster = isMaster;
            UpdateProtocol = updateProtocol;
        }
    }
}
