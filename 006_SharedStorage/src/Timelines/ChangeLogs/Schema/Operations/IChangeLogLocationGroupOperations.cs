using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    /// <summary>
    /// Location groups are renamed by name alone and can be archived.
    /// </summary>
    public interface IChangeLogLocationGroupOperations : IChangeLogGroupOperations
    {
    }
}
