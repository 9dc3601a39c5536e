using Finkit.ManicTime.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// The shared identity of all group lists (tag combinations) with one type and key.
    /// </summary>
    public class ActivityReportCommonGroupList
    {
        public int CommonId { get; set; }
        public ActivityReportCommonKey CommonKey { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool? IsBillable { get; set; }

        /// <summary>
        /// Reads a row of CommonId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable.
        /// </summary>
        public static ActivityReportCommonGroupList Create(object[] row)
        {
            return new ActivityReportCommonGroupList
            {
                CommonId = row[0].AsInt32(),
                CommonKey = new ActivityReportCommonKey(row[1].AsByte(), row[2].AsString()),
                Key = row[3].AsString(),
                Name = row[4].AsString(),
                Color = row[5].AsString(),
                IsBillable = row[6].AsNullableBoolean()
            };
        }
    }
}
