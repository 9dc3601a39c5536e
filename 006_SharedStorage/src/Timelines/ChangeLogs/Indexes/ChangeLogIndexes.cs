/*
 * Lists which index names are valid for each change log type, and gives the default maximum
 * sequence for an index on a timeline.
 */
using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public static class ChangeLogIndexes
	{
		/// <summary>
		/// Public and Private logs differ only in their entity-change index: by id versus by type
		/// and id. Merge has only the by-id index, and Undo has no indexes.
		/// </summary>
		private static readonly Dictionary<ChangeLogType, string[]> AllValid =
			new Dictionary<ChangeLogType, string[]>
			{
				{
					ChangeLogType.Public,
					new[]
					{
						ChangeLogEntityChangeByEntityIdIndex.Name,
						ChangeLogEntityKeyIndex.Name,
						ChangeLogEntityReferenceCountIndex.Name
					}
				},
				{
					ChangeLogType.Private,
					new[]
					{
						ChangeLogEntityChangeByEntityTypeAndIdIndex.Name,
						ChangeLogEntityKeyIndex.Name,
						ChangeLogEntityReferenceCountIndex.Name
					}
				},
				{
					ChangeLogType.Merge,
					new[]
					{
						ChangeLogEntityChangeByEntityIdIndex.Name
					}
				},
				{
					ChangeLogType.Undo, new string[0]
				}
			};

		public static int? GetDefaultMaxSequence(string indexName, string changeLogKey, Timeline timeline)
		{
			// Applies only to the entity-key index on the public change log. It prefers the
			// private log's ContinuesFrom sequence, then the end of the public committed range,
			// then 0. Any other index and log pair gets null.
			if (indexName == ChangeLogEntityKeyIndex.Name && changeLogKey == timeline.PublicChangeLogKey)
				return timeline.PrivateChangeLog?.ContinuesFrom?.Sequence ??
					timeline.PublicChangeLog.CommitedRange?.To.Sequence ?? 0;
			return null;
		}

		public static string[] GetAllValid(ChangeLogType changeLogType)
		{
			// The dictionary indexer throws KeyNotFoundException for a change log type missing
			// from the table.
			return AllValid[changeLogType];
		}

	}
}
