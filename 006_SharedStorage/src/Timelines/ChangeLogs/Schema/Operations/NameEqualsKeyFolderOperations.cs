/*
 * Folder rename that writes newName into both "name", through the base, and "key", keeping the key
 * equal to the display name.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class NameEqualsKeyFolderOperations : DefaultFolderOperations
	{
		public override IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName)
		{
			foreach (var keyValuePair in base.Rename(currentKey, newName))
			{
				yield return keyValuePair;
			}
			yield return new KeyValuePair<string, object>("key", newName);
		}
	}
}
