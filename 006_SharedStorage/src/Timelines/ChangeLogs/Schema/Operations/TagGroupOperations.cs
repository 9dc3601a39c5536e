/*
 * Tag groups keep the base color change and add skipColor. Rename and ChangeFolder throw
 * InvalidOperationException, and Archive throws too through the base class.
 */
using System;
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class TagGroupOperations : DefaultGroupOperations, IChangeLogTagGroupOperations
	{
		public override IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName)
		{
			throw new InvalidOperationException("Rename not supported for tag group.");
		}


		public virtual IEnumerable<KeyValuePair<string, object>> SkipColor(bool skipColor)
		{
			yield return new KeyValuePair<string, object>("skipColor", skipColor);
		}

		public override IEnumerable<KeyValuePair<string, object>> ChangeFolder(int? folderId)
		{
			throw new InvalidOperationException("ChangeFolder not supported for tag group.");
		}
	}
}
