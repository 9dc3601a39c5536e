/*
 * Collapses a run of change-log entries for one entity into a single net change. The old state is
 * fixed when the first change is wrapped, while the id, type and new state follow each later
 * change passed to Update. Every method returns a new instance, so a ReportChange is never
 * modified after it is built.
 */
using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting.Generator
{
    internal class ReportChange
    {
        public RandomSequence LastChangeId { get; }
        public ChangeType LastChangeType { get; }
        public Int32 EntityId { get; }
        public EntityValues OldState { get; }
        public EntityValues NewState { get; }

        /// <summary>
        /// OldState is built from the change's NewValues combined via AddOrReplaceWith with its
        /// OldValues, with null entries then dropped by RemoveNullValues. NewState is the raw
        /// NewValues.
        /// </summary>
        public ReportChange(Change change) 
            : this(
                change.ChangeId, 
                change.ChangeType, 
                change.EntityId, 
                change.NewValues.AddOrReplaceWith(change.OldValues).RemoveNullValues(), 
                change.NewValues
            )
        { }

        private ReportChange(RandomSequence lastChangeId, ChangeType lastChangeType, Int32 entityId, EntityValues oldState, EntityValues newState)
        {
            LastChangeId = lastChangeId;
            LastChangeType = lastChangeType;
            EntityId = entityId;
            OldState = oldState;
            NewState = newState;
        }

        /// <summary>
        /// Keeps EntityId and the OldState captured from the first change. It takes the id, type
        /// and new values from the later change, so the result spans from the earliest old state to
        /// the latest new state.
        /// </summary>
        public ReportChange Update(Change change)
        {
            return new ReportChange(change.ChangeId, change.ChangeType, EntityId, OldState, change.NewValues);
        }

        /// <summary>
        /// Builds a change whose new state equals its old state, under the given id and type.
        /// </summary>
        public ReportChange ApplyOldState(RandomSequence changeId, ChangeType changeType)
        {
            return new ReportChange(changeId, changeType, EntityId, OldState, OldState);
        }
    }
}
