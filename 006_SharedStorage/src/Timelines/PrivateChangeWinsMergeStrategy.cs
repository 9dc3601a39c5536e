/*
 * Does a three-way merge of entity field values in which the private side wins on conflicting
 * fields. It also rebuilds values with chosen fields rolled back.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class PrivateChangeWinsMergeStrategy : IEntityValuesMergeStrategy
    {
        public EntityValues Merge(EntityValues baseValues, EntityValues publicValues, EntityValues privateValues)
        {
            // If the public side made no change relative to base, there is nothing to reconcile
            // and the private values are used as they are.
            var publicValuesDiff = publicValues.GetDiffFrom(baseValues);
            if (publicValuesDiff.IsEmpty)
            {
                // no conflict, public values not changed
                return privateValues;
            }

            // Reached only when public changed. If private did not change, the public values win
            // outright.
            var privateValuesDiff = privateValues.GetDiffFrom(baseValues);
            if (privateValuesDiff.IsEmpty)
            {
                // no conflict, private values not changed
                return publicValues;
            }

            // Both sides changed, so the result is built field by field. Private-changed fields
            // are filled first, so a field in both diffs keeps its private value. Public-changed
            // fields then fill the gaps.
            var mergedValues = new Dictionary<string, object>();
            FillMergedValues(privateValues, privateValuesDiff.Select(kv => kv.Key), mergedValues);
            FillMergedValues(publicValues, publicValuesDiff.Select(kv => kv.Key), mergedValues);

            // Base values fill every field neither side changed. For example, if private changed a
            // and public changed a and b, the result takes a from private, b from public and
            // everything else from base.
            return new EntityValues(mergedValues.Concat(baseValues.Where(kv => !mergedValues.ContainsKey(kv.Key))));
        }

        /// <summary>
        /// Rebuilds newValues with the named fields reverted to oldValues. A named field missing
        /// from oldValues is dropped, and fields present only in oldValues never appear in the
        /// result.
        /// </summary>
        public EntityValues Undo(EntityValues oldValues, EntityValues newValues, IEnumerable<string> fieldNames)
        {
            var fieldNamesToUndoArray = fieldNames.ToArray();
            var undoValues = new Dictionary<string, object>();

            foreach (var newValue in newValues)
            {
                if (fieldNamesToUndoArray.Contains(newValue.Key))
                {
                    if (oldValues.ContainsKey(newValue.Key))
                    {
                        undoValues.Add(newValue.Key, oldValues[newValue.Key]);
                    }
                }
                else
                {
                    undoValues.Add(newValue.Key, newValue.Value);
                }
            }

            return new EntityValues(undoValues);
        }

        /// <summary>
        /// Adds a field only when it is not yet present, which makes the earlier call take
        /// precedence.
        /// </summary>
        private void FillMergedValues(
            EntityValues values,
            IEnumerable<string> diffFieldNames,
            Dictionary<string, object> mergedValues)
        {
            foreach (var fieldName in diffFieldNames)
            {
                if (!mergedValues.ContainsKey(fieldName))
                {
                    mergedValues.Add(fieldName, values[fieldName]);
                }
            }
        }
    }
}
