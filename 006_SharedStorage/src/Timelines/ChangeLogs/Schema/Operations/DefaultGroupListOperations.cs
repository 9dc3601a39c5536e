/*
 * A group list color change, emitted as a single "color" field change.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
	internal class DefaultGroupListOperations : IChangeLogGroupListOperations
	{
		public virtual IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor)
		{
			yield return new KeyValuePair<string, object>("color", newColor);
		}
	}
}
