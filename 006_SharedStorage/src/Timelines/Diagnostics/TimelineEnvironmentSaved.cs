/*
 * Event payload for one change to a stored environment: a null before means it was created, a null
 * after means it was deleted, and the constructor rejects both being null.
 */
using System;


namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironmentSaved
    {
        /// <summary>
        /// Taken from the earlier record when there is one, so a deletion still reports its id.
        /// </summary>
        public string EnvironmentId => TimelineEnvironmentBeforeSave?.Environment.EnvironmentId ??  TimelineEnvironmentAfterSave.Environment.EnvironmentId;
        public TimelineEnvironment TimelineEnvironmentBeforeSave { get; }
        public TimelineEnvironment TimelineEnvironmentAfterSave { get; }

        public TimelineEnvironmentSaved(TimelineEnvironment timelineEnvironmentBeforeSave,
            TimelineEnvironment timelineEnvironmentAfterSave)
        {
            if (timelineEnvironmentBeforeSave == null && timelineEnvironmentAfterSave == null)
            {
                throw new ArgumentNullException(nameof(timelineEnvironmentAfterSave));
            }

            TimelineEnvironmentBeforeSave = timelineEnvironmentBeforeSave;
            TimelineEnvironmentAfterSave = timelineEnvironmentAfterSave;
        }
    }
}
