/*
 * Export field settings for QuickBooks: most fields come as an Item string paired with a Text
 * string, plus an item-under-job flag and an integer Billable value.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.QuickBooksExport
{
    public class SourceQuickBooksExportSettings
    {
        public string JobItem { get; set; }
        public string JobText { get; set; }

        public string EmployeeItem { get; set; }
        public string EmployeeText { get; set; }

        public string ServiceItemItem { get; set; }
        public string ServiceItemText { get; set; }

        /// <summary>
        /// A standalone flag between the paired Item and Text fields.
        /// </summary>
        public bool IsItemUnderJob { get; set; }

        public string PayrollItemItem { get; set; }
        public string PayrollItemText { get; set; }

        public string NotesItem { get; set; }
        public string NotesText { get; set; }

        public string BillableItem { get; set; }
        /// <summary>
        /// Unlike the string fields above, Billable is stored as an int.
        /// </summary>
        public int Billable { get; set; }
    }
}
