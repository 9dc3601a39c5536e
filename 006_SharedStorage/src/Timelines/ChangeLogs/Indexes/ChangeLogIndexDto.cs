/*
 * String-only storage form of ChangeLogIndex, addressed by a computed id that joins change log key
 * and index name with a slash. Create formats the sequences to strings, and CreateChangeLogIndex
 * parses them back into a ChangeLogIndex.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
	public class ChangeLogIndexDto
	{
		public string ChangeLogKey { get; set; }

		public string IndexName { get; set; }

		public string FirstIndexedChangeId { get; set; }
		public string LastIndexedChangeId { get; set; }		
		public string Timestamp { get; set; }

		/// <summary>
		/// For example, key "A" and index name "B" give "A/B".
		/// </summary>
		public static string GetComputedId(string changeLogKey, string indexName)
		{
			return changeLogKey + "/" + indexName;
		}

		public static string GetChangeLogKeyFromComputedId(string computedId)
		{
			return GetValueFromComputedId(computedId, 0);
		}

		public static string GetIndexNameFromComputedId(string computedId)
		{
			return GetValueFromComputedId(computedId, 1);
		}

		/// <summary>
		/// Splits on every slash, so positions 0 and 1 match the key and name only when neither
		/// contains a slash.
		/// </summary>
		private static string GetValueFromComputedId(string computedId, int position)
		{
			return computedId.Split('/')[position]; 
		}

		public ChangeLogIndex CreateChangeLogIndex()
		{
			return new ChangeLogIndex(ChangeLogKey, IndexName, 
				RandomSequence.Parse(FirstIndexedChangeId), RandomSequence.Parse(LastIndexedChangeId), RandomSequence.Parse(Timestamp));
		}

		public static ChangeLogIndexDto Create(ChangeLogIndex index)
		{
			// A null index gives a null dto, and a null Timestamp stays null instead of being
			// formatted.
			return index == null ? null : 
				new ChangeLogIndexDto
				{
					ChangeLogKey = index.ChangeLogKey,
					IndexName = index.IndexName,
					FirstIndexedChangeId = index.FirstIndexedChangeId.Format(),
					LastIndexedChangeId = index.LastIndexedChangeId.Format(),
					Timestamp = index.Timestamp?.Format()
				};
		}
	}
}
