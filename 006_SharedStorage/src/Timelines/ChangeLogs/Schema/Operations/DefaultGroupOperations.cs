/*
 * Base group operations, each yielding one field change: displayName, color or folderId. Archive
 * throws for plain groups.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class DefaultGroupOperations : IChangeLogGroupOperations
	{
		public virtual IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName)
		{
			// Renaming to the same name yields a null displayName. For example, Rename("A", "A")
			// gives displayName = null, while Rename("A", "B") gives "B".
			yield return new KeyValuePair<string, object>("displayName", oldName == newName ? null : newName);
		}

		public virtual IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor)
		{
			yield return new KeyValuePair<string, object>("color", newColor);
		}

		public virtual IEnumerable<KeyValuePair<string, object>> ChangeFolder(int? folderId)
		{
			yield return new KeyValuePair<string, object>("folderId", folderId);
		}

		public virtual IEnumerable<KeyValuePair<string, object>> Archive()
		{
			throw new System.InvalidOperationException("Archive not supported for group.");
		}
	}
}
