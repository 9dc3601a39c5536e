using System;
using System.Collections.Generic;
using Shared.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// The create changes of tracked activities and groups; a value that is null is left out.
    /// </summary>
    public class LocalStoreChangeFactory
    {
        public Change CreateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, int? relatedActivityId, string name,
            int groupId, bool isActive, DateTimeOffset startTime, DateTimeOffset endTime, string remoteClientAddress)
        {
            // CreateValidOrNull gives null for an interval it rejects. The schema is used only to
            // name the timeline type in the exception message.
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(startTime, endTime);
            if (timeInterval == null)
                throw new InvalidOperationException($"Invalid time interval in {schema.Type.Name}: ({startTime} - {endTime})");

            // CreateNonNullValues drops null entries, so a null relatedActivityId or
            // remoteClientAddress leaves the field out of the change. groupId and isActive are
            // value types, so they are always written.
            return Change.CreateNew(changeId, EntityTypes.Activity, entityId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("groupId", groupId),
                new KeyValuePair<string, object>("isActive", isActive),
                new KeyValuePair<string, object>("relatedActivityId", relatedActivityId),
                new KeyValuePair<string, object>("remoteClientAddress", remoteClientAddress),
                timeInterval.CreateFieldValue()));
        }

        /// <summary>
        /// The four application fields come after the common group fields. A null one is dropped
        /// like any other.
        /// </summary>
        public Change CreateApplicationGroupChange(ChangeLogSchema schema, RandomSequence changeId, int entityId, string name, string color, bool? localOnly,
            byte[] icon16, byte[] icon32, int? parentGroupId, string key, string executablePath, string company, string folderPath, string description)
        {
            return CreateGroupChange(changeId, entityId, name, color, localOnly, icon16, icon32, parentGroupId, key,
                new KeyValuePair<string, object>("executablePath", executablePath),
                new KeyValuePair<string, object>("company", company),
                new KeyValuePair<string, object>("folderPath", folderPath),
                new KeyValuePair<string, object>("description", description));
        }

        /// <summary>
        /// The folder key is the document type, stored as the group's type.
        /// </summary>
        public Change CreateDocumentGroupChange(RandomSequence changeId, int entityId, string name, string color, bool? localOnly,
            byte[] icon16, byte[] icon32, int? parentGroupId, string key, string folderKey, string fileName)
        {
            return CreateGroupChange(changeId, entityId, name, color, localOnly, icon16, icon32, parentGroupId, key,
                new KeyValuePair<string, object>("groupType", folderKey),
                new KeyValuePair<string, object>("fileName", fileName));
        }

        /// <summary>
        /// Shared by both group kinds. The common fields come first and the kind's own values are
        /// appended after them. parentGroupId is stored under "folderId", and any null value,
        /// common or extra, is left out.
        /// </summary>
        private static Change CreateGroupChange(RandomSequence changeId, int entityId, string name, string color, bool? localOnly,
            byte[] icon16, byte[] icon32, int? parentGroupId, string key, params KeyValuePair<string, object>[] values)
        {
            var groupValues = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("key", key),
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color),
                new KeyValuePair<string, object>("localOnly", localOnly),
                new KeyValuePair<string, object>("icon16", icon16),
                new KeyValuePair<string, object>("icon32", icon32),
                new KeyValuePair<string, object>("folderId", parentGroupId)
            };
            groupValues.AddRange(values);
            return Change.CreateNew(changeId, EntityTypes.Group, entityId, EntityValues.CreateNonNullValues(groupValues.ToArray()));
        }
    }
}
