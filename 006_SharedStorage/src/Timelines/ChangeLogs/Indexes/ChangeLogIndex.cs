/*
 * Immutable record of how far one named index over a change log has been built: its first and last
 * indexed change ids plus an optional timestamp. Each Set method returns a new instance with one
 * part replaced, so callers must keep the returned value rather than expect the original to
 * change.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public class ChangeLogIndex
	{
		public string ChangeLogKey { get; private set; }
		public string IndexName { get; private set; }
		public RandomSequence FirstIndexedChangeId { get; private set; }
		public RandomSequence LastIndexedChangeId { get; private set; }
		public RandomSequence Timestamp { get; private set; }

		public ChangeLogIndex(string changeLogKey, string indexName, 
			RandomSequence firstIndexedChangeId, RandomSequence lastIndexedChangeId, RandomSequence timestamp)
		{
			// Both change ids are required, but Timestamp may be null, and CreateNew relies on
			// that.
			if (firstIndexedChangeId == null) throw new ArgumentNullException(nameof(firstIndexedChangeId));
			if (lastIndexedChangeId == null) throw new ArgumentNullException(nameof(lastIndexedChangeId));

			ChangeLogKey = changeLogKey;
			IndexName = indexName;
			FirstIndexedChangeId = firstIndexedChangeId;
			LastIndexedChangeId = lastIndexedChangeId;
			Timestamp = timestamp;
		}

		public static ChangeLogIndex CreateNew(
			string changeLogKey, string indexName, RandomSequence firstIndexedChange, RandomSequence lastIndexedChange)
		{
			return new ChangeLogIndex(changeLogKey, indexName, firstIndexedChange, lastIndexedChange, null);
		}

		/// <summary>
		/// Key, name and timestamp are carried over unchanged; only the id range is replaced.
		/// </summary>
		public ChangeLogIndex SetFirstAndLastIndexedChange(RandomSequence firstIndexedChange, RandomSequence lastIndexedChange)
		{
			return new ChangeLogIndex(ChangeLogKey, IndexName, firstIndexedChange, lastIndexedChange, Timestamp);
		}

		public ChangeLogIndex SetLastIndexedChange(RandomSequence changeId)
		{
			return new ChangeLogIndex(ChangeLogKey, IndexName, FirstIndexedChangeId, changeId, Timestamp);
		}

		/// <summary>
		/// Needs a non-null Timestamp because it calls Next on it, and an instance made by
		/// CreateNew has none.
		/// </summary>
		public ChangeLogIndex SetNextTimestamp()
		{
			return new ChangeLogIndex(ChangeLogKey, IndexName, FirstIndexedChangeId, LastIndexedChangeId, Timestamp.Next());
		}
	}
}
