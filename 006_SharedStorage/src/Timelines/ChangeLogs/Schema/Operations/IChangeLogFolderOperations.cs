/*
 * Builds the field-name and value pairs that describe renaming a folder or changing its color.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogFolderOperations
    {
        IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName);
        IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor);
    }
}
