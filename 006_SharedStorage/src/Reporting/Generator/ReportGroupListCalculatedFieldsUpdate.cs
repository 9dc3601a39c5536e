namespace Shared.Storage.Reporting.Generator
{
    /// <summary>
    /// A group list whose key was recomputed because one of its groups was renamed.
    /// </summary>
    public class ReportGroupListCalculatedFieldsUpdate
    {
        public int GroupListId { get; }
        public string OldKey { get; }

        public ReportGroupListCalculatedFieldsUpdate(int groupListId, string oldKey)
        {
            GroupListId = groupListId;
            OldKey = oldKey;
        }
    }
}
