/*
 * Event payload for a saved index. CreatedOrUpdated copies key and name from the saved index.
 * Deleted keeps only key and name, leaving ChangeLogIndexAfterSave null, and that null is what
 * tells a deletion apart.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public class ChangeLogIndexSaved
	{
		public string ChangeLogKey { get; }
		public string IndexName { get; }
		public ChangeLogIndex ChangeLogIndexAfterSave { get; }

		private ChangeLogIndexSaved(string changeLogKey, string indexName, ChangeLogIndex changeLogIndexAfterSave)
		{
			ChangeLogKey = changeLogKey;
			IndexName = indexName;
			ChangeLogIndexAfterSave = changeLogIndexAfterSave;
		}

		public static ChangeLogIndexSaved CreatedOrUpdated(ChangeLogIndex index)
		{
			return new ChangeLogIndexSaved(index.ChangeLogKey, index.IndexName, index);
		}

		public static ChangeLogIndexSaved Deleted(string changeLogKey, string indexName)
		{
			return new ChangeLogIndexSaved(changeLogKey, indexName, null);
		}
	}
}
