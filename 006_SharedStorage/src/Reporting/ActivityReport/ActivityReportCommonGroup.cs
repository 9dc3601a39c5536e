using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The shared identity of all groups with one type and key; CommonId 0 means not stored yet.
    /// </summary>
    public class ActivityReportCommonGroup
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public string GroupType { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public bool? IsBillable { get; set; }
        public string Color { get; set; }
        public byte[] Icon16 { get; set; }
        public byte[] Icon32 { get; set; }

        /// <summary>
        /// Reads a row of CommonId, ReportGroupType, KeyHash, GroupType, Key, Name, Color, Icon16,
        /// Icon32, IsBillable.
        /// </summary>
        public static ActivityReportCommonGroup Create(object[] row)
        {
            return new ActivityReportCommonGroup
            {
                CommonId = row[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()),
                GroupType = row[3].AsString(),
                Key = row[4].AsString(),
                Name = row[5].AsString(),
                Color = row[6].AsString(),
                Icon16 = row[7].AsNullableByteArray(),
                Icon32 = row[8].AsNullableByteArray(),
                IsBillable = row[9].AsNullableBoolean()
            };
        }
    }
}
