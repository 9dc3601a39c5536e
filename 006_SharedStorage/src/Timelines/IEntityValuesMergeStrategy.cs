using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Merges two incompatible entity changes.
    /// Why: Entity field structure could be incompatible. Eg. new field was added in one of the changes.
    /// Merge strategy takes three entity versions - base, public and private - and merges them into one.
    /// The resulting merge version should respect all fields from all entity versions.
    /// </summary>
    public interface IEntityValuesMergeStrategy
    {
        /// <summary>
        /// All three versions must be given; the result has to keep every field found in any of
        /// them, even fields only one version knows.
        /// </summary>
        EntityValues Merge(EntityValues baseValues, EntityValues publicValues, EntityValues privateValues);

        /// <summary>
        /// Undos given 'oldValues' structure using 'newValues'.
        /// </summary>
        /// <param name="oldValues">Full or partial entity state before the change.</param>
        /// <param name="newValues">Full or partial entity state after change.</param>
        /// <param name="fieldNames">Field names to undo. All other changes are skipped / discarded.</param>
        EntityValues Undo(EntityValues oldValues, EntityValues newValues, IEnumerable<string> fieldNames);
    }
}
