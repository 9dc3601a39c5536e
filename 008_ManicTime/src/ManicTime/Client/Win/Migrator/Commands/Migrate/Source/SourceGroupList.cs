/*
 * Immutable record of a group list from the source database, with an id, a delete-when-unused
 * flag, an optional color and its member group ids.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceGroupList
    {
        public int GroupListId { get; }
        public bool DeleteWhenNotUsed { get; }
        public int? Color { get; }
        /// <summary>
        /// The array is kept as passed and not copied.
        /// </summary>
        public int[] GroupIds { get; }

        public SourceGroupList(int groupListId, bool deleteWhenNotUsed, int? color, int[] groupIds)
        {
            GroupListId = groupListId;
            DeleteWhenNotUsed = deleteWhenNotUsed;
            Color = color;
            GroupIds = groupIds;
        }
    }
}
