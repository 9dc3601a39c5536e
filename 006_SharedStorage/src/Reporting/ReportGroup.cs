/*
 * A settable record of a group in report data: its type byte, key and KeyHash, name, color and
 * whether to skip it, two icons as byte arrays, optional folder, billing and common ids, source,
 * current change id, and an ExpandoObject for further values.
 */
using System.Dynamic;

namespace Shared.Storage.Reporting
{
    public class ReportGroup
    {
        public int GroupId { get; set; }
        public byte ReportGroupType { get; set; }
        public string KeyHash { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool SkipColor { get; set; }
        public byte[] Icon16 { get; set; }
        public byte[] Icon32 { get; set; }
        public int? FolderId { get; set; }
        public string GroupType { get; set; }
        public bool? IsBillable { get; set; }
        public int? CommonId { get; set; }
        public string SourceId { get; set; }
        public RandomSequence CurrentChangeId { get; set; }
        public ExpandoObject Other { get; set; }
    }
}
