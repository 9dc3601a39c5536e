using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public static class EntityValueFactory
    {
        public static EntityValues CreateFolder(string timelineType, SourceFolder folder)
        {
            string key, name, displayName;
            CreateFolderValues(timelineType, folder, out key, out name, out displayName);

            return new[]
            {
                new KeyValuePair<string, object>("Name", name),
                new KeyValuePair<string, object>("DisplayName", displayName),
                new KeyValuePair<string, object>("IsExpandedByDefault", folder.IsExpandedByDefault.ToDbValue()),
                new KeyValuePair<string, object>("Key", key),
            };
        }

        public static EntityValues CreateGroup(string timelineType, SourceGroup group, Dictionary<int, int> folderIdMap)
        {
            string key, name, displayName;
            KeyValuePair<string, object>[] values;

            CreateGroupValues(timelineType, group, out key, out name, out displayName, out values);

            return values
                .AppendItem(new KeyValuePair<string, object>("Name", name))
                .AppendItem(new KeyValuePair<string, object>("IsExpandedByDefault", group.IsExpandedByDefault.ToDbValue()))
                .AppendItem(new KeyValuePair<string, object>("Pattern", group.Pattern))
                .AppendItem(new KeyValuePair<string, object>("PatternPriority", group.PatternPriority))
                .AppendItem(new KeyValuePair<string, object>("PatternSubstitution", group.PatternSubstitution))
                .AppendItem(new KeyValuePair<string, object>("ParentFolderId", group.ParentFolderId == null ? (int?) null : folderIdMap[group.ParentFolderId.Value]))
                .AppendItem(new KeyValuePair<string, object>("Key", key))
                .AppendItem(new KeyValuePair<string, object>("DisplayName", displayName))
                .AppendItem(new KeyValuePair<string, object>("IsReadOnly", group.IsReadOnly ? (bool?) null : false))
                .ToArray();
        }

        public static EntityValues CreateGroupList(SourceGroupList groupList, Dictionary<int, int> groupIdMap)
        {
            return new[]
            {
                new KeyValuePair<string, object>("IsExpandedByDefault", groupList.IsExpandedByDefault.HasValue ? groupList.IsExpandedByDefault.Value.ToDbValue() : null),
                new KeyValuePair<string, object>("GroupIds", groupList.GroupIds.Select(x => groupIdMap[x]).ToArray()),
                new KeyValuePair<string, object>("IsReadOnly", groupList.IsReadOnly ? (bool?) null : false),
            };
        }

        public static EntityValues CreateActivity(string timelineType, SourceActivity activity, Dictionary<int, string> groupKeyHashes, Dictionary<int, int> groupIdMap, Dictionary<int, int> groupListIdMap, Dictionary<int, int> relatedActivityIdMap)
        {
            var timeInterval = ActivityTimeInterval.Create(activity.StartTime, activity.EndTime);
            // Activities whose start and end give no valid interval are skipped by returning null;
            // callers must handle that.
            if (timeInterval == null)
                return null;

            // IsActive is set only for ComputerUsage timelines; it reads GroupId.Value without a
            // null check, so such activities must have a group whose id is in groupKeyHashes.
            var isActive = timelineType == ChangeLogSchemas.ComputerUsage.Name()
                ? (bool?) string.Equals(ComputerUsageKeys.GetKey(groupKeyHashes[activity.GroupId.Value]), ComputerUsageKeys.Active, StringComparison.OrdinalIgnoreCase)
                : null;
            // Tag activities keep no note, so their Name is always null.
            var note = timelineType == ChangeLogSchemas.Tag.Name() ? null : activity.Note;

            return activity.Metadata.MapRelatedIds(relatedActivityIdMap)
                .AppendItem(new KeyValuePair<string, object>("Name", note))
                .AppendItem(new KeyValuePair<string, object>("GroupId", activity.GroupId == null ? (int?) null : groupIdMap[activity.GroupId.Value]))
                .AppendItem(new KeyValuePair<string, object>("GroupListId", activity.GroupListId == null ? (int?) null : groupListIdMap[activity.GroupListId.Value]))
                .AppendItem(new KeyValuePair<string, object>("IsActive", isActive))
                .AppendItem(timeInterval.ToEntityValue())
                .ToArray();
        }

        public static void CreateFolderValues(string timelineType, SourceFolder folder, out string key, out string name, out string displayName)
        {
            if (timelineType == ChangeLogSchemas.Document.Name())
            {
                key = folder.GetExternalIdValue() ?? folder.Name;
                name = folder.GetNameValue() ?? folder.Name;
                // DisplayName keeps the folder name only when a metadata name replaced it and the
                // folder name is not empty.
                displayName = folder.GetNameValue() != null && folder.Name != "" ? folder.Name : null;
            }
            else
            {
                key = name = folder.Name;
                displayName = null;
            }
        }

        public static void CreateGroupValues(string timelineType, SourceGroup group, out string key, out string name, out string displayName, out KeyValuePair<string, object>[] values)
        {
            // An empty map means related ids are passed through unmapped; group metadata is read
            // as a plain array so it can be filtered below.
            var originalValues = group.GetMetadata().MapRelatedIds(new Dictionary<int, int>()).ToArray();
            values = originalValues;

            if (timelineType == ChangeLogSchemas.ComputerUsage.Name())
            {
                key = ComputerUsageKeys.GetKey(group.KeyHash) ?? group.Name;
                name = ComputerUsageKeys.GetName(group.KeyHash) ?? group.Name;
                // DisplayName is set only when the old group name is non-empty and differs from
                // the derived name, so it never repeats Name.
                displayName = string.IsNullOrEmpty(group.Name) || name == group.Name ? null : group.Name;
            }
            else if (timelineType == ChangeLogSchemas.Application.Name())
            {
                var im = values.SingleOrDefault(x => x.Key == "CisInstanceId");
                var oim = (string) im.Value;
                var omn = (string) values.SingleOrDefault(x => x.Key == "CisMachineName").Value;
                var oName = (string) values.SingleOrDefault(x => x.Key == "Name").Value;
                // Key example: instance "A" with machine "PC1" gives "A, CminstanceId:PC1"; with
                // no machine name the old Name value takes its place.
                key = string.Concat(oim, ", CminstanceId:", string.IsNullOrEmpty(omn) ? oName : omn);
                name = oName ?? group.Name;
                displayName = string.IsNullOrEmpty(group.Name) || name == group.Name ? null : group.Name;

                // The machine name now lives in the key, so its pair is dropped from the values
                // only when it was present.
                if (omn != null)
                    values = values.Where(x => x.Key != "CisMachineName").ToArray();
            }
            else if (timelineType == ChangeLogSchemas.Document.Name())
            {
                var uri = values.SingleOrDefault(x => x.Key == "Uri");
                // A missing Uri gives an empty key rather than null.
                key = (string) uri.Value ?? string.Empty;
                name = (string) values.SingleOrDefault(x => x.Key == "Name").Value ?? group.Name;
                displayName = string.IsNullOrEmpty(group.Name) || name == group.Name ? null : group.Name;
            }
            else
            {
                key = name = group.Name;
                displayName = null;
            }

            // Dropped here because the Name pair is appended afterward by CreateGroup; leaving it
            // would give the entity two Name entries.
            values = values.Where(x => x.Key != "Name").ToArray();
        }
    }
}
