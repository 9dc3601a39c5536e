using System;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Names and insert columns of the activity report tables; every name starts with the prefix.
    /// Group times of tag timelines are kept per tag combination, in the TagList tables.
    /// </summary>
    public static class ActivityReportTables
    {
        /// <summary>
        /// Each start and end time is kept twice, as local and UTC columns. The current change id
        /// is split into a sequence and a random value.
        /// </summary>
        public static DbTable ActivityTable(string tablePrefix) =>
            DbTable.Create(tablePrefix + "Activity",
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<int>("ActivityId"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<int?>("GroupId"),
                DbColumn.Create<int?>("CommonGroupId"),
                DbColumn.Create<int?>("GroupListId"),
                DbColumn.Create<int?>("CommonGroupListId"),
                DbColumn.Create<bool?>("IsActive"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<DateTime>("StartLocalTime"),
                DbColumn.Create<DateTime>("StartUtcTime"),
                DbColumn.Create<DateTime>("EndLocalTime"),
                DbColumn.Create<DateTime>("EndUtcTime"),
                DbColumn.Create<string>("Notes"),
                DbColumn.Create<int?>("RelatedActivityId"),
                DbColumn.Create<string>("SourceId"),
                DbColumn.Create<int>("CurrentChangeSequence"),
                DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other"));

        /// <summary>
        /// Holds one row per hour an activity touches. The generator sends inserts and deletions of
        /// these rows with each batch.
        /// </summary>
        public static string GetActivityTimeTableName(string tablePrefix) => tablePrefix + "ActivityByHour";

        public static DbTable ActivityTimeTable(string tablePrefix) =>
            DbTable.Create(GetActivityTimeTableName(tablePrefix),
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<DateTime>("Hour"),
                DbColumn.Create<int>("ActivityId"));

        public static DbTable GroupTable(string tablePrefix) =>
            DbTable.Create(tablePrefix + "Group",
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<int>("GroupId"),
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<bool>("SkipColor"),
                DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"),
                DbColumn.Create<int?>("FolderId"),
                DbColumn.Create<string>("GroupType"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<int?>("CommonId"),
                DbColumn.Create<string>("SourceId"),
                DbColumn.Create<int>("CurrentChangeSequence"),
                DbColumn.Create<int>("CurrentChangeRandomValue"),
                DbColumn.Create<string>("Other"));

        /// <summary>
        /// Common tables carry no ReportId: one row serves every report, and group rows point at it
        /// through their nullable CommonId.
        /// </summary>
        public static DbTable CommonGroupTable(string tablePrefix) =>
            DbTable.Create(tablePrefix + "CommonGroup",
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("GroupType"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<byte[]>("Icon16"),
                DbColumn.Create<byte[]>("Icon32"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<string>("UpperKey"));

        public static DbTable CommonGroupListTable(string tablePrefix) =>
            DbTable.Create(tablePrefix + "CommonGroupList",
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<byte>("ReportGroupType"),
                DbColumn.Create<string>("KeyHash"),
                DbColumn.Create<string>("Key"),
                DbColumn.Create<string>("Name"),
                DbColumn.Create<string>("Color"),
                DbColumn.Create<bool?>("IsBillable"),
                DbColumn.Create<string>("UpperKey"));

        /// <summary>
        /// Example: "Ar_", Day and Application give "Ar_ApplicationByDay"; Tag gives
        /// "Ar_TagListByDay".
        /// </summary>
        public static string GetGroupTimeTableName(string tablePrefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            // The byte is cast unchecked. A value with no named member turns into its number in
            // the table name through ToString.
            var groupType = (ReportGroupType)reportGroupType;
            return tablePrefix + (groupType == ReportGroupType.Tag ? "TagList" : groupType.ToString()) + "By" + timeGrouping;
        }

        /// <summary>
        /// The DayOfWeek column appears only when the rule asks for it. The null placeholder is
        /// filtered out so the remaining columns keep their order.
        /// </summary>
        public static DbTable GroupTimeTable(string tablePrefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
            DbTable.Create(GetGroupTimeTableName(tablePrefix, timeTableRule.TimeGrouping, reportGroupType),
                new[]
                {
                    DbColumn.Create<int>("ReportId"),
                    DbColumn.Create<DateTime>("Hour"),
                    timeTableRule.ContainsDayOfWeekColumn ? DbColumn.Create<int>("DayOfWeek") : null,
                    DbColumn.Create<int>("CommonId"),
                    DbColumn.Create<int>("TotalSeconds")
                }.Where(c => c != null).ToArray());
    }
}
