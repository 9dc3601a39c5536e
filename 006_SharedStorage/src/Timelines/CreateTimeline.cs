/*
 * Describes a request to create a timeline, built only through four factory methods. Each factory
 * fixes a different mix of update protocol, private change log flag, single-instance key and
 * initial changes. All of them pass through one private constructor, which validates keys,
 * environments and schema before storing anything. The instance is immutable after construction.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public class CreateTimeline
    {
        public string TimelineKey { get; }
        public string SingleInstanceKey { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public int OwnerId { get; }
        public string Name { get; }
        public ChangeLogSchema Schema { get; }
        /// <summary>
        /// Null means no protocol was chosen. ClientMaster and Replica leave it null, ServerMaster
        /// sets Changes, and MasterWithActivitiesUpdateProtocol sets Activities.
        /// </summary>
        public TimelineUpdateProtocol? UpdateProtocol { get; }
        /// <summary>
        /// True only for timelines made with Replica.
        /// </summary>
        public bool CreatePrivateChangeLog { get; }
        /// <summary>
        /// Changes, DeviceUpdateState and SourceIdMap are set only by
        /// MasterWithActivitiesUpdateProtocol; the other factories leave all three null.
        /// </summary>
        public IEnumerable<Change> Changes { get; }
        public DeviceUpdateState DeviceUpdateState { get; }
        public IDictionary<int, string> SourceIdMap { get; }
        public TimelineProperty[] Properties { get; }
        public SystemEnvironment CreatedFromEnvironment { get; }

        /// <summary>
        /// Only this factory sets a SingleInstanceKey. It uses the Changes protocol and keeps
        /// separate home and created-from environments.
        /// </summary>
        public static CreateTimeline ServerMaster(
            string timelineKey,
            string singleInstanceKey,
            SystemEnvironment homeEnvironment,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            TimelineProperty[] properties,
            SystemEnvironment createdFromEnvironment)
        {
            return new CreateTimeline(
                timelineKey,
                singleInstanceKey,
                homeEnvironment,
                ownerId,
                name,
                schema,
                TimelineUpdateProtocol.Changes,
                false,
                null,
                null,
                null,
                properties,
                createdFromEnvironment);
        }

        /// <summary>
        /// One environment serves as both home and created-from environment, so it must carry an
        /// EnvironmentId.
        /// </summary>
        public static CreateTimeline ClientMaster(
            string timelineKey,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            TimelineProperty[] properties,
            SystemEnvironment environment)
        {
            return new CreateTimeline(
                timelineKey,
                null,
                environment,
                ownerId,
                name,
                schema,
                null,
                false,
                null,
                null,
                null,
                properties,
                environment);
        }

        /// <summary>
        /// Seeds the timeline with initial changes, a device update state and a source id map, all
        /// stored unvalidated and possibly null.
        /// </summary>
        public static CreateTimeline MasterWithActivitiesUpdateProtocol(
            string timelineKey,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            IEnumerable<Change> changes,
            DeviceUpdateState deviceUpdateState,
            IDictionary<int, string> sourceIdMap,
            TimelineProperty[] properties,
            SystemEnvironment environment)
        {
            return new CreateTimeline(
                timelineKey,
                null,
                environment,
                ownerId,
                name,
                schema,
                TimelineUpdateProtocol.Activities,
                false,
                changes,
                deviceUpdateState,
                sourceIdMap,
                properties,
                environment);
        }

        /// <summary>
        /// Leaves the update protocol null and asks for a private change log.
        /// </summary>
        public static CreateTimeline Replica(
            string timelineKey,
            SystemEnvironment homeEnvironment,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            TimelineProperty[] properties,
            SystemEnvironment createdFromEnvironment)
        {
            return new CreateTimeline(
                timelineKey,
                null,
                homeEnvironment,
                ownerId,
                name,
                schema,
                null,
                true,
                null,
                null,
                null,
                properties,
                createdFromEnvironment);
        }

        /// <summary>
        /// Validation runs before any property is assigned, so a failing argument leaves no partly
        /// filled instance. Name, ownerId and properties are not checked, so a null name or
        /// properties array is accepted.
        /// </summary>
        private CreateTimeline(
            string timelineKey,
            string singleInstanceKey,
            SystemEnvironment homeEnvironment,
            int ownerId,
            string name,
            ChangeLogSchema schema,
            TimelineUpdateProtocol? updateProtocol,
            bool createPrivateChangeLog,
            IEnumerable<Change> changes,
            DeviceUpdateState deviceUpdateState,
            IDictionary<int, string> sourceIdMap,
            TimelineProperty[] properties,
            SystemEnvironment createdFromEnvironment)
        {
            // A null, empty, over-long or malformed key fails here, for example "Work-Log" because
            // of its uppercase letters.
            if (!KeyValidator.IsValid(timelineKey))
            {
                throw new ArgumentException("Invalid timelineKey format.");
            }

            // The single-instance key is optional; it is validated only when supplied.
            if (singleInstanceKey != null && !KeyValidator.IsValid(singleInstanceKey))
            {
                throw new ArgumentException("Invalid singleInstanceKey format.");
            }

            if (homeEnvironment is null)
            {
                throw new ArgumentNullException(nameof(homeEnvironment));
            }

            // The null check above must come first, or reading EnvironmentId would throw a
            // NullReferenceException instead of this argument error.
            if (homeEnvironment.EnvironmentId == null)
            {
                throw new ArgumentException("Home environment must have ID.", nameof(homeEnvironment));
            }

            if (createdFromEnvironment is null)
            {
                throw new ArgumentNullException(nameof(createdFromEnvironment));
            }

            if (schema == null)
            {
                throw new ArgumentNullException(nameof(schema));
            }

            TimelineKey = timelineKey;
            SingleInstanceKey = singleInstanceKey;
            HomeEnvironment = homeEnvironment;
            OwnerId = ownerId;
            Name = name;
            Schema = schema;
            UpdateProtocol = updateProtocol;
            CreatePrivateChangeLog = createPrivateChangeLog;
            Changes = changes;
            DeviceUpdateState = deviceUpdateState;
            SourceIdMap = sourceIdMap;
            Properties = properties;
            CreatedFromEnvironment = createdFromEnvironment;
        }
    }
}
