using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;
using Finkit.ManicTime.Shared;
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Domain object for a timeline that hold metadata about how it is stored locally and remotely.
    /// </summary>
    public class Timeline
    {
        #region Public properties

        /// <summary>
        /// Unique timeline key: valid for any environment.
        /// </summary>
        public string TimelineKey { get; private set; }

        /// <summary>
        /// Key used by clients to identify this timeline for publish.
        /// </summary>
        public string PublishKey { get; private set; }

        /// <summary>
        /// The ID used by timeline publishers to identify the same timeline.
        /// </summary>
        public string SingleInstanceKey { get; private set; }

        /// <summary>
        /// Source environment ID.
        /// </summary>
        public string EnvironmentId { get; private set; }

        /// <summary>
        /// Owner user ID.
        /// </summary>
        public int OwnerId { get; private set; }

        /// <summary>
        /// Human readable timeline name or null if it does not have a nanme.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Timeline schema definition.
        /// </summary>
        public ChangeLogSchema Schema { get; private set; }

        /// <summary>
        /// Replica public change log state.
        /// </summary>
        public ChangeLog PublicChangeLog { get; private set; }

        /// <summary>
        /// Replica private change log state.
        /// </summary>
        public ChangeLog PrivateChangeLog { get; private set; }

        /// <summary>
        /// Stores Undo change logs before they are cleared in sqlite.
        /// </summary>
        public ChangeLog[] UndoChangeLogs { get; private set; }

        /// <summary>
        /// Stores the times when frequent changes started for undo change logs. Key: change log key. Value: time when it changed for the first time.
        /// </summary>
        public ReadOnlyDictionary<string, DateTime> UndoChangeLogUnusedUtcTimes { get; private set; }

        /// <summary>
        /// Keeps track on the device update state.
        /// </summary>
        public DeviceUpdateState DeviceUpdateState { get; private set; }

        /// <summary>
        /// Global change log timestamp that is recorded when timeline state is updated. Used for change detection.
        /// </summary>
        public RandomSequence Timestamp { get; private set; }

        /// <summary>
        /// Allows timeline storage update protocol changes.
        /// </summary>
        public TimelineUpdateProtocol? UpdateProtocol { get; private set; }

        /// <summary>
        /// Information about last timeline update (environment and date).
        /// </summary>
        public TimelineLastUpdate LastUpdate { get; private set; }

        /// <summary>
        /// Timeline properties.
        /// </summary>
        public ReadOnlyDictionary<string, TimelineProperty> Properties { get; private set; }

        /// <summary>
        /// Gets public change log key.
        /// </summary>
        public string PublicChangeLogKey => PublicChangeLog.ChangeLogKey;

        /// <summary>
        /// Gets private change log key or null.
        /// </summary>
        public string PrivateChangeLogKey => PrivateChangeLog?.ChangeLogKey;

        /// <summary>
        /// Gets current device timeline entity ID.
        /// </summary>
        public int EntityId
        {
            // The private log decides the entity ID only once it has committed changes or
            // continues from another log; otherwise the public log's ID is used.
            get
            {
                if (PrivateChangeLog?.CommitedRange == null && PrivateChangeLog?.ContinuesFrom == null)
                {
                    return PublicChangeLog.EntityId;
                }

                return PrivateChangeLog.EntityId;
            }
        }

        /// <summary>
        /// Copies every field into a new instance so each setter can change one field and return a
        /// new timeline, leaving this one unchanged.
        /// </summary>
        private Timeline Clone()
        {
            return CreateFromValues(TimelineKey, PublishKey, SingleInstanceKey, EnvironmentId, OwnerId, Name, 
                Schema, PublicChangeLog, PrivateChangeLog, UndoChangeLogs, UndoChangeLogUnusedUtcTimes, DeviceUpdateState, UpdateProtocol, LastUpdate, Properties, Timestamp);
        }

        #endregion

        #region Public static methods

        /// <summary>
        /// Creates a timeline from the given values.
        /// </summary>
        /// <param name="timelineKey">Timeline key.</param>
        /// <param name="publishKey">Timeline publish key.</param>
        /// <param name="singleInstanceKey">Timeline single instance key.</param>
        /// <param name="environmentId">Environment of the timeline.</param>
        /// <param name="ownerId">Timeline owner.</param>
        /// <param name="name">Timeline name or null.</param>
        /// <param name="schema">Timeline schema.</param>
        /// <param name="publicChangeLog">Public change log.</param>
        /// <param name="privateChangeLog">Private change log.</param>
        /// <param name="undoChangeLogs">Undo change logs.</param>
        /// <param name="undoChangeLogUnusedUtcTimes">Undo change logs unused times.</param>
        /// <param name="deviceUpdateState">Timeline tracking states.</param>
        /// <param name="updateProtocol">Timeline update protocol.</param>
        /// <param name="lastUpdate">Information about last timeline update (environment and date).</param>
        /// <param name="properties">Timeline properites.</param>
        /// <param name="timestamp">The random sequence used to detect timeline changes.</param>
        public static Timeline CreateFromValues(string timelineKey, string publishKey, string singleInstanceKey, string environmentId, int ownerId, string name,
            ChangeLogSchema schema,
            ChangeLog publicChangeLog,
            ChangeLog privateChangeLog,
            ChangeLog[] undoChangeLogs,
            ReadOnlyDictionary<string, DateTime> undoChangeLogUnusedUtcTimes,
            DeviceUpdateState deviceUpdateState,
            TimelineUpdateProtocol? updateProtocol,
            TimelineLastUpdate lastUpdate,
            ReadOnlyDictionary<string, TimelineProperty> properties,
            RandomSequence timestamp)
        {
            // A null property set is replaced by the shared empty dictionary, so Properties is
            // never null after creation.
            return new Timeline()
            {
                TimelineKey = timelineKey,
                PublishKey = publishKey,
                SingleInstanceKey = singleInstanceKey,
                EnvironmentId = environmentId,
                OwnerId = ownerId,
                Name = name,
                Schema = schema,
                PublicChangeLog = publicChangeLog,
                PrivateChangeLog = privateChangeLog,
                UndoChangeLogs = undoChangeLogs,
                UndoChangeLogUnusedUtcTimes = undoChangeLogUnusedUtcTimes,
                DeviceUpdateState = deviceUpdateState,
                UpdateProtocol = updateProtocol,
                LastUpdate = lastUpdate,
                Properties = properties ?? NoProperties,
                Timestamp = timestamp
            };
        }

        /// <summary>
        /// Create master timeline.
        /// </summary>
        /// <param name="timelineKey">Timeline key.</param>
        /// <param name="publishKey">Timeline publish key (or null).</param>
        /// <param name="singleInstanceKey">Timeline single instance key (or null).</param>
        /// <param name="environmentId">Environment of the timeline.</param>
        /// <param name="ownerId">User ID of the timeline owner.</param>
        /// <param name="name">Timeline name or null.</param>
        /// <param name="schema">Timeline schema.</param>
        /// <param name="publicChangeLog">Public change log of the master.</param>
        /// <param name="updateProtocol">Timeline update protocol.</param>
        /// <param name="environment">Local environment.</param>
        /// <param name="properties">Timeline properties.</param>
        public static Timeline CreateMaster(string timelineKey, string publishKey, string singleInstanceKey, string environmentId, 
            int ownerId, string name, ChangeLogSchema schema, ChangeLog publicChangeLog, TimelineUpdateProtocol? updateProtocol, SystemEnvironment environment,
            IEnumerable<TimelineProperty> properties)
        {
            var timelineLastUpdate = new TimelineLastUpdate(environment, DateTime.UtcNow);
            // A master starts with no private log, no undo logs, no device update state and a null
            // timestamp; SetNextTimestamp creates the first timestamp later.
            return CreateFromValues(timelineKey, publishKey, singleInstanceKey, environmentId, ownerId, name, schema, publicChangeLog,
                null, new ChangeLog[0], ReadOnlyDictionary<string, DateTime>.Empty, null, updateProtocol, timelineLastUpdate, CreatePropertyDict(properties), null);
        }

        /// <summary>
        /// Create local replica timeline based on a remote timeline.
        /// </summary>
        /// <param name="publicChangeLog">Public change log. It can already contain some changes.</param>
        /// <param name="privateChangeLog">Private change log. It can already contain some changes. Can be overriden with setter methods.</param>
        public static Timeline CreateReplica(string timelineKey, string publishKey, string environmentId, int ownerId,
            string name, ChangeLogSchema schema, ChangeLog publicChangeLog, ChangeLog privateChangeLog, SystemEnvironment environment, IEnumerable<TimelineProperty> properties)
        {
            var timelineLastUpdate = new TimelineLastUpdate(environment, DateTime.UtcNow);
            // A replica never carries a single instance key or update protocol, unlike a master.
            return CreateFromValues(timelineKey, publishKey, null, environmentId, ownerId, name, schema, publicChangeLog,
                privateChangeLog, new ChangeLog[0], ReadOnlyDictionary<string, DateTime>.Empty, null, null, timelineLastUpdate, CreatePropertyDict(properties), null);
        }

        /// <summary>
        /// Shared empty dictionary, so timelines without properties need not allocate one each.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, TimelineProperty> NoProperties = new ReadOnlyDictionary<string, TimelineProperty>(new KeyValuePair<string, TimelineProperty>[0]);

        #endregion

        #region Public setter methods

        /// <summary>
        /// Set the undo change logs and keep the unused times of those that remain.
        /// </summary>
        /// <param name="undoChangeLogs">UNdo change lolgs.</param>
        public Timeline SetUndoChangeLogs(IEnumerable<ChangeLog> undoChangeLogs)
        {
            var result = Clone();
            // Materialized once so the unused-time lookup below and later readers see the same
            // array.
            result.UndoChangeLogs = undoChangeLogs.ToArray();
            // Keeps unused times only for undo logs that are still present; times of removed logs
            // are dropped and new logs start with none.
            result.UndoChangeLogUnusedUtcTimes = result.UndoChangeLogs
                .Select(cl => new { ChangeLogKey = cl.ChangeLogKey, UnusedTime = UndoChangeLogUnusedUtcTimes.ContainsKey(cl.ChangeLogKey) ? (DateTime?)UndoChangeLogUnusedUtcTimes[cl.ChangeLogKey] : null })
                .Where(x => x.UnusedTime != null)
                .ToReadOnlyDictionary(x => x.ChangeLogKey, x => x.UnusedTime.Value);

            return result;
        }

        /// <summary>
        /// Set public change log state.
        /// </summary>
        /// <param name="publicChangeLog">Public change log to be set.</param>
        public Timeline SetPublicChangeLog(ChangeLog publicChangeLog)
        {
            var result = Clone();
            result.PublicChangeLog = publicChangeLog;
            return result;
        }

        /// <summary>
        /// Set private change log state.
        /// </summary>
        /// <param name="privateChangeLog">Private change log to be set.</param>
        public Timeline SetPrivateChangeLog(ChangeLog privateChangeLog)
        {
            var result = Clone();
            result.PrivateChangeLog = privateChangeLog;
            return result;
        }

        /// <summary>
        /// Set timestamp.
        /// </summary>
        public Timeline SetTimestamp(RandomSequence timestamp)
        {
            var result = Clone();
            result.Timestamp = timestamp;
            return result;
        }

        /// <summary>
        /// Sets the timeline last update.
        /// </summary>
        public Timeline SetLastUpdate(TimelineLastUpdate lastUpdate)
        {
            var result = Clone();
            result.LastUpdate = lastUpdate;
            return result;
        }

        /// <summary>
        /// Advances timestamp to the next value.
        /// </summary>
        public Timeline SetNextTimestamp()
        {
            var result = Clone();

            // A timeline without a timestamp gets a fresh sequence; otherwise it advances from the
            // current one.
            result.Timestamp = Timestamp == null ? RandomSequence.CreateNew() : Timestamp.Next();

            return result;
        }

        /// <summary>
        /// Update change log state.
        /// </summary>
        public Timeline UpdateChangeLog(ChangeLog changeLog)
        {
            var result = Clone();

            // Matches by key in order public, private, then undo logs; an unchanged log returns
            // this instance so callers can detect no-op updates by reference.
            if (changeLog.ChangeLogKey == PublicChangeLog.ChangeLogKey)
            {
                if (changeLog.Equals(PublicChangeLog))
                {
                    // nothing to update
                    return this;
                }

                result.PublicChangeLog = changeLog;
            }
            else if (PrivateChangeLog != null && changeLog.ChangeLogKey == PrivateChangeLog.ChangeLogKey)
            {
                if (changeLog.Equals(PrivateChangeLog))
                {
                    // nothing to update
                    return this;
                }

                result.PrivateChangeLog = changeLog;
            }
            else
            {
                // SingleOrDefault throws if two undo logs share the key, so undo log keys must be
                // unique.
                var existingChangeLog = UndoChangeLogs.SingleOrDefault(cls => cls.ChangeLogKey == changeLog.ChangeLogKey);
                if (existingChangeLog == null)
                {
                    // A change log whose key belongs to none of this timeline's logs is rejected
                    // rather than added.
                    throw new InvalidOperationException("Change log state not found: " + changeLog.ChangeLogKey);
                }

                if (changeLog.Equals(existingChangeLog))
                {
                    // nothing to update
                    return this;
                }

                // Replaces the undo log by removing the old entry and appending the new one, which
                // moves it to the end of the array.
                result.UndoChangeLogs = result.UndoChangeLogs.Where(cls => cls.ChangeLogKey != changeLog.ChangeLogKey).AppendItem(changeLog).ToArray();
            }

            return result;
        }

        /// <summary>
        /// Undo change log should be marked as unused if it has the same change log key as any of the both commited change logs.
        /// The caller must use some mechanism to ensure that two undo change logs are never written to change collection at the same time (because both of them skip change numbers).
        /// </summary>
        public Timeline MarkUndoChangeLogAsUnused(string changeLogKey)
        {
            // Only existing undo logs can be marked; an unknown key throws.
            if (UndoChangeLogs.All(cl => cl.ChangeLogKey != changeLogKey))
            {
                throw new InvalidOperationException("Change log does not exist: " + changeLogKey);
            }

            var result = Clone();

            // Marking again overwrites the earlier time with the current clock time.
            result.UndoChangeLogUnusedUtcTimes = result.UndoChangeLogUnusedUtcTimes
                .Where(kv => kv.Key != changeLogKey)
                .AppendItem(new KeyValuePair<string, DateTime>(changeLogKey, Clock.DateTimeUtcNow()))
                .ToReadOnlyDictionary();

            return result;
        }

        /// <summary>
        /// Reset undo change log unused time.
        /// </summary>
        public Timeline ClearUndoChangeLogUnusedTime(string changeLogKey)
        {
            // Returns this instance when nothing is recorded for the key, so no copy is made.
            if (!Clone().UndoChangeLogUnusedUtcTimes.ContainsKey(changeLogKey))
            {
                return this;
            }

            var result = Clone();
            result.UndoChangeLogUnusedUtcTimes = result.UndoChangeLogUnusedUtcTimes.Where(kv => kv.Key != changeLogKey).ToReadOnlyDictionary();
            return result;
        }

        /// <summary>
        /// Update environment ID of a master timeline.
        /// </summary>
        public Timeline SetEnvironmentId(string environmentId)
        {
            // An unchanged ID returns this instance without copying.
            if (environmentId == EnvironmentId)
            {
                return this;
            }

            var result = Clone();
            result.EnvironmentId = environmentId;
            return result;
        }

        /// <summary>
        /// Set timeline property by name.
        /// </summary>
        public Timeline SetProperty(string name, string value, bool isPublic)
        {
            return SetProperty(TimelineProperty.Create(name, value, isPublic));
        }

        /// <summary>
        /// Set or update timeline property.
        /// </summary>
        public Timeline SetProperty(TimelineProperty property)
        {
            // Names compare case-insensitively, so a property differing only in case replaces the
            // existing one.
            var existingProperty = Properties.GetValueOrDefault(property.Name);

            var result = Clone();
            result.Properties = CreatePropertyDict(Properties.Values
                .Where(p => p != existingProperty)
                .AppendItem(property));

            return result;
        }

        /// <summary>
        /// Set timeline property.
        /// </summary>
        public Timeline SetProperties(TimelineProperty[] properties)
        {
            // Null clears all properties; when there are none already, this instance is returned
            // unchanged.
            if (properties == null && !Properties.Any())
            {
                return this;
            }

            var result = Clone();
            result.Properties = CreatePropertyDict(properties);
            return result;
        }

        /// <summary>
        /// Remove timeline property by name.
        /// </summary>
        public Timeline DeleteProperty(string name)
        {
            var property = Properties.GetValueOrDefault(name);
            if (property == null)
            {
                return this;
            }

            var result = Clone();
            result.Properties = CreatePropertyDict(Properties.Values
                .Where(p => p != property));

            return result;
        }

        /// <summary>
        /// Keys ignore case. Two properties whose names differ only in case would collide in the
        /// dictionary.
        /// </summary>
        public static ReadOnlyDictionary<string, TimelineProperty> CreatePropertyDict(IEnumerable<TimelineProperty> properties)
        {
            return properties == null ? NoProperties :  new ReadOnlyDictionary<string, TimelineProperty>(properties.Select(p => new KeyValuePair<string, TimelineProperty>(p.Name, p)), StringComparer.OrdinalIgnoreCase);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets first change ID or null if change collection is empty.
        /// </summary>
        public RandomSequence GetFirstChangeId()
        {
            // The private log gives the first ID only when it starts its own range; if it
            // continues from another log, the first change lies in the public log.
            return PrivateChangeLog != null && PrivateChangeLog.ContinuesFrom == null && PrivateChangeLog.CommitedRange != null
                ? PrivateChangeLog.CommitedRange.From : PublicChangeLog.CommitedRange?.From;
        }

        /// <summary>
        /// Gets last change ID or null if change collection is empty.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            // The private log's last ID takes precedence because its changes come after the public
            // log's.
            return PrivateChangeLog?.CommitedRange?.To ?? PublicChangeLog.CommitedRange?.To;
        }

        /// <summary>
        /// Set device update state.
        /// </summary>
        public Timeline SetDeviceUpdateState(DeviceUpdateState deviceUpdateState)
        {
            var result = Clone();
            result.DeviceUpdateState = deviceUpdateState;
            return result;
        }

        /// <summary>
        /// Gets display name of a device where this timeline was updated from or null if device name is not available.
        /// </summary>
        public string GetDeviceDisplayName(TimelineEnvironment timelineEnvironment)
        {
            // A name from the given environment is preferred over the device name recorded at the
            // last update.
            return timelineEnvironment?.GetDisplayName() ?? LastUpdate.Environment?.DeviceName;
        }

        /// <summary>
        /// Gets operating system name of a device where this timeline was updated from or null if operating system name is not available.
        /// </summary>
        public string GetDeviceOperatingSystemName(TimelineEnvironment timelineEnvironment)
        {
            return timelineEnvironment?.Environment?.OperatingSystemName ?? LastUpdate.Environment?.OperatingSystemName;
        }

        /// <summary>
        /// Gets preferred display name.
        /// </summary>
        public string GetDisplayName()
        {
            // Falls back from the timeline name to the schema display name, then to the raw schema
            // type name.
            return Name ?? ChangeLogSchemas.GetDisplayName(Schema.Type.Name) ?? Schema.Type.Name;
        }

        #endregion
    }
}
