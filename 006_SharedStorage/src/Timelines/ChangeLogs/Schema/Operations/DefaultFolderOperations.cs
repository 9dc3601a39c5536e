/*
 * Base folder operations. Rename yields only a "name" change and ChangeColor a "color" change.
 * currentKey is ignored here but used by subclasses.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class DefaultFolderOperations : IChangeLogFolderOperations
	{
		public virtual IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName)
		{
			yield return new KeyValuePair<string, object>("name", newName);
		}

		public virtual IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor)
		{
			yield return new KeyValuePair<string, object>("color", newColor);
		}
	}
}
