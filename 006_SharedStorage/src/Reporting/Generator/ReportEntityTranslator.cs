/*
 * Converts between EntityValues property bags and report folders, groups and group lists, in both
 * directions. Each Create method reads the properties it knows into typed fields, and passes those
 * same names to GetData to fill Other. Each matching Create*Values method writes the fields back,
 * then adds the entries of Other. Both steps go through AddIfNotNull, which uses Dictionary.Add.
 * Other must therefore not contain a name that is also written from a field, or rebuilding throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;
using Finkit.ManicTime.Shared.Tags.Labels;

namespace Shared.Storage.Reporting.Generator
{
    public static class ReportEntityTranslator
    {
        public static ReportFolder CreateFolder(Int32 entityId, RandomSequence changeId, EntityValues values)
        {
            ReportFolder folder = new ReportFolder();
            folder.FolderId = entityId;
            folder.Key = values.GetValue<String>("key");
            folder.Name = values.GetValue<String>("name");
            folder.Color = values.GetValue<String>("color");
            folder.CurrentChangeId = changeId;
            // The names given here are exactly the ones CreateFolderValues writes from fields.
            folder.Other = values.GetData("key", "name", "color");

            return folder;
        }

        public static EntityValues CreateFolderValues(ReportFolder folder)
        {
            Dictionary<string, Object> values = new Dictionary<string, Object>();
            values.AddIfNotNull("key", folder.Key);
            values.AddIfNotNull("name", folder.Name);
            values.AddIfNotNull("color", folder.Color);

            // Other is added after the named fields. A key already written above would make Add
            // throw.
            foreach (KeyValuePair<String, Object> item in folder.Other)
            {
                values.AddIfNotNull(item.Key, item.Value);
            }

            return new EntityValues(values);
        }

        public static ReportGroup CreateGroup(Int32 entityId, RandomSequence changeId, ReportGroupType groupType, EntityValues values)
        {
            ReportGroup group = new ReportGroup();
            group.GroupId = entityId;
            group.Key = values.GetValue<String>("key");
            // KeyHash is computed from the same "key" value stored in Key.
            group.KeyHash = ReportHelper.CreateKeyHash(values.GetValue<String>("key"));
            // Name prefers "displayName" and falls back to "name". Neither name is passed to
            // GetData, and CreateGroupValues writes no Name field, so both reach the rebuilt
            // values only through Other.
            group.Name = values.GetValueOrDefault<String>("displayName") ?? values.GetValue<String>("name");
            group.Color = values.GetValue<String>("color");
            group.SkipColor = values.GetValueOrDefault<Boolean>("skipColor", false);
            group.Icon16 = values.GetValueOrDefault<Byte[]>("icon16");
            group.Icon32 = values.GetValueOrDefault<Byte[]>("icon32");
            group.FolderId = values.GetValueOrDefault<Int32?>("folderId");
            // Requires a non-null Key, since Equals is called on it. Billable is decided by a
            // case-insensitive match against TagLabels.Billable.
            group.IsBillable = group.Key.Equals(TagLabels.Billable, StringComparison.InvariantCultureIgnoreCase);
            group.GroupType = values.GetValueOrDefault<String>("groupType");
            // The enum is stored as its byte value.
            group.ReportGroupType = (Byte) groupType;
            group.CurrentChangeId = changeId;
            group.Other = values.GetData("key", "color", "skipColor", "icon16", "icon32", "folderId", "groupType");

            return group;
        }

        public static EntityValues CreateGroupValues(ReportGroup group)
        {
            Dictionary<String, Object> values = new Dictionary<string, Object>();
            values.AddIfNotNull("key", group.Key);
            values.AddIfNotNull("color", group.Color);
            values.AddIfNotNull("skipColor", group.SkipColor);
            values.AddIfNotNull("icon16", group.Icon16);
            values.AddIfNotNull("icon32", group.Icon32);
            values.AddIfNotNull("folderId", group.FolderId);
            values.AddIfNotNull("groupType", group.GroupType);

            foreach (KeyValuePair<String, Object> item in group.Other)
            {
                values.AddIfNotNull(item.Key, item.Value);
            }

            return new EntityValues(values);
        }

        public static ReportGroupList CreateGroupList(
            Int32 entityId, 
            RandomSequence changeId, 
            ReportGroupType groupType, 
            EntityValues values,
            Func<Int32, ReportGroup> getGroup
        )
        {
            ReportGroupList groupList = new ReportGroupList();
            groupList.GroupListId = entityId;
            // Key, KeyHash, Name and IsBillable are all derived from the "groupIds" array by
            // resolving each id through getGroup. The array is read again for each of them.
            groupList.Key = ReportGeneratorHelper.CreateKey(getGroup, values.GetArray<Int32>("groupIds"));
            groupList.KeyHash = ReportHelper.CreateKeyHash(
                ReportGeneratorHelper.CreateKey(getGroup, values.GetArray<Int32>("groupIds"))
            );
            groupList.Name = ReportGeneratorHelper.CreateName(getGroup, values.GetArray<Int32>("groupIds"));
            groupList.Color = values.GetValueOrDefault<String>("color");
            // Throws when groupIds is null or empty, so a group list needs at least one group id.
            groupList.IsBillable = IsListBillable(getGroup, values.GetArray<Int32>("groupIds"));
            groupList.GroupIds = values.GetArray<Int32>("groupIds");
            groupList.ReportGroupType = (Byte) groupType;
            groupList.CurrentChangeId = changeId;
            // Only "color" and "groupIds" are written back by CreateGroupListValues. Key, Name and
            // IsBillable are not stored, and are recomputed from the group ids on the next
            // CreateGroupList.
            groupList.Other = values.GetData("color", "groupIds");

            return groupList;
        }

        public static EntityValues CreateGroupListValues(ReportGroupList groupList)
        {
            Dictionary<String, Object> values = new Dictionary<string, Object>();
            values.AddIfNotNull("color", groupList.Color);
            values.AddIfNotNull("groupIds", groupList.GroupIds);

            foreach (KeyValuePair<String, Object> item in groupList.Other)
            {
                values.AddIfNotNull(item.Key, item.Value);
            }

            return new EntityValues(values);
        }

        /// <summary>
        /// True when any listed group is billable, with a null IsBillable counted as false. For
        /// example, ids [3, 7] where only group 7 is billable give true.
        /// </summary>
        private static bool IsListBillable(Func<Int32, ReportGroup> getGroup, Int32[] groupIds)
        {
            if (groupIds == null) throw new ArgumentNullException(nameof(groupIds));
            if (!groupIds.Any()) throw new ArgumentException("No groups found.", nameof(groupIds));
            
            return groupIds.Any(id => getGroup(id).IsBillable.GetValueOrDefault());
        }

        /// <summary>
        /// Leaves absent properties out of the bag instead of storing nulls. Because it uses Add, a
        /// repeated key throws.
        /// </summary>
        private static void AddIfNotNull(this IDictionary<String, Object> dictionary, String key, Object value)
        {
            if (value != null)
            {
                dictionary.Add(key, value);
            }
        }
    }
}
