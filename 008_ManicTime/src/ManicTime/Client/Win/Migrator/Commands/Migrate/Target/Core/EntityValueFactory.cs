/*
 * Builds the field values written for migrated folders, groups, group lists and activities, all
 * passed through EntityValues.CreateNonNullValues. Folder and group values first get key, name and
 * displayName from the public Create*Values helpers, which branch on the timeline type name.
 * Source ids are translated through caller-supplied dictionaries that map source ids to target
 * ids. Those dictionaries must already hold every id that is referenced, so referenced entities
 * have to be migrated before the entities that point to them.
 */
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
        /// <summary>
        /// Folder key and names come from CreateFolderValues; the folder's color is always written
        /// as an RGB string.
        /// </summary>
        public static EntityValues CreateFolder(string timelineType, SourceFolder folder)
        {
            string key, name, displayName;
            CreateFolderValues(timelineType, folder, out key, out name, out displayName);

            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("displayName", displayName),
                new KeyValuePair<string, object>("color", folder.Color.ToRgbString()),
                new KeyValuePair<string, object>("key", key));
        }

        /// <summary>
        /// Group values start from the group's remaining text-data pairs, with "Name" and possibly
        /// "CisMachineName" already removed. The derived fields are appended after them.
        /// </summary>
        public static EntityValues CreateGroup(string timelineType, SourceGroup group, Dictionary<int, int> folderIdMap)
        {
            string key, name, displayName;
            KeyValuePair<string, object>[] values;

            CreateGroupValues(timelineType, group, out key, out name, out displayName, out values);

            return EntityValues.CreateNonNullValues(values
                .AppendItem(new KeyValuePair<string, object>("name", name))
                .AppendItem(new KeyValuePair<string, object>("color", group.Color.ToRgbString()))
                .AppendItem(new KeyValuePair<string, object>("skipColor", group.SkipColor ? (bool?) true : null))
                .AppendItem(new KeyValuePair<string, object>("folderId", group.FolderId == null ? (int?) null : folderIdMap[group.FolderId.Value]))
                .AppendItem(new KeyValuePair<string, object>("key", key))
                .AppendItem(new KeyValuePair<string, object>("displayName", displayName))
                .ToArray());
        }

        /// <summary>
        /// A null color stays null through the null-conditional call. Every id in GroupIds must be
        /// present in groupIdMap, or the indexer throws.
        /// </summary>
        public static EntityValues CreateGroupList(SourceGroupList groupList, Dictionary<int, int> groupIdMap)
        {
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("color", groupList.Color?.ToRgbString()),
                new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(x => groupIdMap[x]).ToArray()));
        }

        /// <summary>
        /// Returns null when the start and end times do not form a valid interval, and callers must
        /// handle that. For computer usage timelines, GroupId must be set and must have an entry in
        /// groupKeyHashes.
        /// </summary>
        public static EntityValues CreateActivity(string timelineType, SourceActivity activity, Dictionary<int, string> groupKeyHashes, Dictionary<int, int> groupIdMap, Dictionary<int, int> groupListIdMap, Dictionary<int, int> relatedActivityIdMap)
        {
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
            if (timeInterval == null)
                return null;

            // For example, a computer usage activity whose group hash matches
            // ComputerUsageKeys.Active in any letter case gets isActive true, and one in another
            // state gets false. Other timeline types get null.
            var isActive = timelineType == ChangeLogSchemas.ComputerUsage.Type.Name
                ? (bool?) string.Equals(groupKeyHashes[activity.GroupId.Value], ComputerUsageKeys.Active, StringComparison.OrdinalIgnoreCase)
                : null;
            // Tag activities keep no name; their tags are the groups of their group list.
            var name = timelineType == ChangeLogSchemas.Tag.Type.Name ? null : activity.DisplayName;

            // The activity's text data is mapped with relatedActivityIdMap, so ids of related
            // activities point to their migrated counterparts.
            return EntityValues.CreateNonNullValues(SourceEntityTextDataHelper.GetMappedValuesFromTextData(activity.TextData, relatedActivityIdMap)
                .AppendItem(new KeyValuePair<string, object>("name", name))
                .AppendItem(new KeyValuePair<string, object>("groupId", activity.GroupId == null ? (int?) null : groupIdMap[activity.GroupId.Value]))
                .AppendItem(new KeyValuePair<string, object>("groupListId", activity.GroupListId == null ? (int?) null : groupListIdMap[activity.GroupListId.Value]))
                .AppendItem(new KeyValuePair<string, object>("isActive", isActive))
                .AppendItem(timeInterval.CreateFieldValue())
                .ToArray());
        }

        /// <summary>
        /// Outputs are computed without side effects; CreateFolder is the caller shown here.
        /// </summary>
        public static void CreateFolderValues(string timelineType, SourceFolder folder, out string key, out string name, out string displayName)
        {
            if (timelineType == ChangeLogSchemas.Document.Type.Name)
            {
                // The web-site and file folders are stored under the hash of their key.
                var keyHash = DocumentFolderKeys.GetKeyHashFromKey(folder.Key);
                // When the hash lookup finds no display key, the raw folder key is used.
                key = DocumentFolderKeys.GetDisplayKeyFromKeyHash(keyHash) ?? folder.Key;
                name = DocumentFolderKeys.GetDisplayNameFromKeyHash(keyHash) ?? folder.DisplayName;
                // DisplayName keeps the folder name only when a derived name replaced it and the
                // folder name is not empty.
                displayName = name != folder.DisplayName && !string.IsNullOrEmpty(folder.DisplayName) ? folder.DisplayName : null;
            }
            else
            {
                // A folder without a key falls back to its display name as the key.
                key = folder.Key ?? folder.DisplayName;
                name = folder.DisplayName;
                displayName = null;
            }
        }

        /// <summary>
        /// The values output is the group's text-data pairs with "Name" removed in every branch. In
        /// the application branch, "CisMachineName" is also removed when it is present.
        /// </summary>
        public static void CreateGroupValues(string timelineType, SourceGroup group, out string key, out string name, out string displayName, out KeyValuePair<string, object>[] values)
        {
            // An empty map means related ids are passed through unmapped; group text data is read
            // as a plain array so it can be filtered below.
            var originalValues = SourceEntityTextDataHelper.GetMappedValuesFromTextData(group.TextData, new Dictionary<int, int>()).ToArray();
            values = originalValues;

            if (timelineType == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                // The four states are stored under the hash of their key.
                var keyHash = ComputerUsageKeys.GetKeyHashFromKey(group.Key);
                key = ComputerUsageKeys.GetDisplayKeyFromKeyHash(keyHash) ?? group.Key;
                name = ComputerUsageKeys.GetDisplayNameFromKeyHash(keyHash) ?? group.DisplayName;
                displayName = string.IsNullOrEmpty(group.DisplayName) || name == group.DisplayName ? null : group.DisplayName;
            }
            else if (timelineType == ChangeLogSchemas.Application.Type.Name)
            {
                // A missing key yields the default pair, whose Value is null. SingleOrDefault
                // throws if the same key appears twice.
                var instanceId = (string) values.SingleOrDefault(x => x.Key == "CisInstanceId").Value;
                var machineName = (string) values.SingleOrDefault(x => x.Key == "CisMachineName").Value;
                var oldName = (string) values.SingleOrDefault(x => x.Key == "Name").Value;
                // Key example: instance "A" with machine "PC1" gives "A, CminstanceId:PC1"; with
                // no machine name the old Name value takes its place. Without an instance the
                // group's own key stays.
                key = instanceId == null ? group.Key : string.Concat(instanceId, ", CminstanceId:", string.IsNullOrEmpty(machineName) ? oldName : machineName);
                // The old Name text value wins over the group's display name, which is then kept
                // in displayName only if it differs.
                name = oldName ?? group.DisplayName;
                displayName = string.IsNullOrEmpty(group.DisplayName) || name == group.DisplayName ? null : group.DisplayName;

                // The machine name is dropped from the stored values when it exists, because it is
                // already part of the key.
                if (machineName != null)
                    values = values.Where(x => x.Key != "CisMachineName").ToArray();
            }
            else if (timelineType == ChangeLogSchemas.Document.Type.Name)
            {
                // The Uri pair stays in values; it is read here only to build the key.
                var uri = values.SingleOrDefault(x => x.Key == "Uri");
                // Without a Uri the group's own key stays.
                key = (string) uri.Value ?? group.Key;
                name = (string) values.SingleOrDefault(x => x.Key == "Name").Value ?? group.DisplayName;
                displayName = string.IsNullOrEmpty(group.DisplayName) || name == group.DisplayName ? null : group.DisplayName;
            }
            else
            {
                // As with folders, a missing key falls back to the display name.
                key = group.Key ?? group.DisplayName;
                name = group.DisplayName;
                displayName = null;
            }

            // Name is removed last, after every branch has read it, so it is not written twice
            // next to the "name" field added by CreateGroup.
            values = values.Where(x => x.Key != "Name").ToArray();
        }
    }
}
