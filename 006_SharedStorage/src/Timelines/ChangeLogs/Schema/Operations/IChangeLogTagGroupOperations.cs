/*
 * Extends group operations for tag groups with a flag for skipping color.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    public interface IChangeLogTagGroupOperations : IChangeLogGroupOperations
    {
        IEnumerable<KeyValuePair<string, object>> SkipColor(bool skipColor);
    }
}
