/*
 * Location groups rename through "name" instead of "displayName", with no old and new comparison.
 * They archive by setting isExpired to true.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class LocationGroupOperations : DefaultGroupOperations, IChangeLogLocationGroupOperations
	{
		public override IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName)
		{
			return new[]
			{
				new KeyValuePair<string, object>("name", newName)
			};
		}

		public override IEnumerable<KeyValuePair<string, object>> Archive()
		{
			return new [] { new KeyValuePair<string,object>("isExpired", true) };
		}
	}
}
