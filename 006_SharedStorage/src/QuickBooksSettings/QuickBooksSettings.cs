/*
 * Holds one stored QuickBooksSettings document: paired Item/Text string fields plus two flag
 * fields. QuickBooksSettingsDatabase fills the id, owner and timestamp from document metadata and
 * writes neither owner nor timestamp into the document body.
 */
namespace Shared.Storage.QuickBooksSettings
{
    public class QuickBooksSettings
    {
        public int QuickBooksSettingsId { get; set; }

		public int OwnerId { get; set; }

		public RandomSequence Timestamp { get; set; }

        public string JobItem { get; set; }
        public string JobText { get; set; }
        public string EmployeeItem { get; set; }
        public string EmployeeText { get; set; }
        public string ServiceItemItem { get; set; }
        public string ServiceItemText { get; set; }
        public bool IsItemUnderJob { get; set; }
        public string PayrollItemItem { get; set; }
        public string PayrollItemText { get; set; }
        public string ProjItem { get; set; }
        public string ProjText { get; set; }
        public string NotesItem { get; set; }
        public string NotesText { get; set; }
        public string BillableItem { get; set; }
        public int Billable { get; set; }
    }
}
