namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// A group list used by a timeline's activities, with the newest change that used it.
    /// </summary>
    public class RecentGroupListDbView
    {
        public int GroupListId { get; set; }
        public string Name { get; set; }
        public string Notes { get; set; }
        public int ChangeSequence { get; set; }
    }
}
