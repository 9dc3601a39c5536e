/*
 * Immutable pair of a last sequence number and a content id, set only through the constructor.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeRow
    {
        public ChangeRow(int lastSequence, int contentId)
        {
            LastSequence = lastSequence;
            ContentId = contentId;
        }

        public int LastSequence { get; private set; }
        public int ContentId { get; private set; }        
    }
}
