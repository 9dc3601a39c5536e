/*
 * Declares named integer sequences kept in a database, with each call running on the
 * IDatabaseQueryable the caller passes in.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    public interface ISqlSequence
    {
        /// <summary>
        /// The nullable result lets callers tell a missing sequence apart from one that holds a
        /// value.
        /// </summary>
        Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
        Task SetCurrentValueAsync(IDatabaseQueryable queryable, string name, int value, bool immediateCommit, CancellationToken cancellationToken);
        Task<int> GetNextValueAsync(IDatabaseQueryable queryable, string name, int incrementBy, bool immediateCommit, CancellationToken cancellationToken);
        /// <summary>
        /// The bool result tells callers whether anything was deleted under that name.
        /// </summary>
        Task<bool> DeleteAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken);
    }
}
