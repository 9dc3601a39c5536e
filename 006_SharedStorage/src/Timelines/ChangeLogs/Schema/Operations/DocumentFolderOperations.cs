/*
 * Document folder rename that depends on the folder's current key.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DocumentTracking;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class DocumentFolderOperations : DefaultFolderOperations
	{
		public override IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName)
		{
			// Folders keyed as website or file keep their key and only get a new displayName.
			// Every other folder gets both name and key set to newName, just as
			// NameEqualsKeyFolderOperations does.
			if (!currentKey.IsAnyOf(DocumentTypes.WebSite, DocumentTypes.File))
			{
				foreach (var keyValuePair in base.Rename(currentKey, newName))
				{
					yield return keyValuePair;
				}
				yield return new KeyValuePair<string, object>("key", newName);
			}
			else
			{
				foreach (var keyValuePair in ChangeDisplayName(newName))
				{
					yield return keyValuePair;
				}
			}
		}

		private IEnumerable<KeyValuePair<string, object>> ChangeDisplayName(string newName)
		{
			yield return new KeyValuePair<string, object>("displayName", newName);
		}
	}
}
