/*
 * Builds field-name and value pairs that describe renaming, recoloring, moving and archiving a
 * group.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogGroupOperations
    {
        IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName);
        IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor);
        /// <summary>
        /// The folder id is nullable, so null can be passed to mean no folder.
        /// </summary>
        IEnumerable<KeyValuePair<string, object>> ChangeFolder(int? folderId);
        IEnumerable<KeyValuePair<string, object>> Archive();
    }
}
