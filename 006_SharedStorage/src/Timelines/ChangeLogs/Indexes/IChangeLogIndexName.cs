/*
 * Shared by index readers and updaters to expose the name that identifies their index.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexName
    {
        string IndexName { get; }
    }
}
