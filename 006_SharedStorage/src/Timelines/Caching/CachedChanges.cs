using Shared.Storage.Timelines.ChangeLogs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// Cached changes of one timeline. ChangesContinueFrom is the change id that directly precedes
    /// the first cached change; with an empty list it is the timeline's last change.
    /// </summary>
    public class CachedChanges
    {
        public Timeline Timeline { get; private set; }
        public List<Change> Changes { get; private set; }
        public RandomSequence ChangesContinueFrom { get; private set; }

        public static CachedChanges CreateWithoutChanges(Timeline timeline)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException(nameof(timeline));
            }

            return new CachedChanges
            {
                Timeline = timeline,
                Changes = new List<Change>(),
                ChangesContinueFrom = timeline.GetLastChangeId()
            };
        }

        public static CachedChanges CreateWithChanges(Timeline timeline, Change[] newChanges, RandomSequence newChangesContinueFrom)
        {
            if (timeline == null)
            {
                throw new ArgumentNullException(nameof(timeline));
            }

            return new CachedChanges
            {
                Timeline = timeline,
                Changes = newChanges.ToList(),
                ChangesContinueFrom = newChanges.Any() ? newChangesContinueFrom : timeline.GetLastChangeId()
            };
        }

        public void ClearChanges()
        {
            Changes.Clear();
            ChangesContinueFrom = Timeline.GetLastChangeId();
        }

        public void RemoveChangesFromBeginning(int changeCount)
        {
            // Zero is a no-op. Otherwise changeCount must be between 1 and Count, or indexing
            // throws.
            if (changeCount == 0)
            {
                return;
            }

            // The last removed change becomes the position the remaining list follows.
            ChangesContinueFrom = Changes[changeCount - 1].ChangeId;

            if (changeCount == Changes.Count)
            {
                // Removing everything falls back to the timeline's last change instead of the last
                // removed one.
                ClearChanges();
            }
            else
            {
                Changes.RemoveRange(0, changeCount);
            }
        }

        public void Update(
            Timeline timelineBeforeSave,
            Timeline timelineAfterSave,
            Change[] newChanges,
            RandomSequence newChangesContinueFrom)
        {
            if (timelineAfterSave == null)
            {
                throw new ArgumentNullException(nameof(timelineAfterSave));
            }

            // Timestamps differing means the cached list was built on some other state of the
            // timeline.
            if (!Equals(timelineBeforeSave?.Timestamp, Timeline.Timestamp))
            {
                // cached changes are for another timeline, clear the
                // cache and start with the new changes (if any)
                Changes.Clear();
                if (newChanges.Any())
                {
                    Changes.AddRange(newChanges);
                    ChangesContinueFrom = newChangesContinueFrom;
                }
                else
                {
                    ChangesContinueFrom = timelineAfterSave.GetLastChangeId();
                }
            }
            else if (Changes.Any())
            {
                // cached changes are for the same timeline as the save
                // result; we can try to update the changes and change list

                if (!Equals(Changes.Last().ChangeId, timelineAfterSave.GetLastChangeId()))
                {
                    // cached changes are no match; the cached changes did not
                    // reach the timeline we saved and we cannot connect these
                    // sub-arrays

                    if (newChanges.Any())
                    {
                        // The new changes fit directly after the cached ones only when they start
                        // from the last cached change.
                        if (Equals(Changes.Last().ChangeId, newChangesContinueFrom))
                        {
                            // the save result returned the changes that are
                            // missing from the cached changes, add the new changes;
                            // `ChangesContinueFrom` stays as is
                            Changes.AddRange(newChanges);
                        }
                        else
                        {
                            // neither cached changes nor save result are no
                            // match (saved a lot of change since start);
                            // old changes are discarded; we will not be able
                            // to connect cached and new changes
                            Changes.Clear();
                            Changes.AddRange(newChanges);
                            ChangesContinueFrom = newChangesContinueFrom;
                        }
                    }
                    else
                    {
                        // looks like we saved the changes that are exactly after
                        // cached ones; simply clear the cache and update the
                        // ChangesContinueFrom
                        Changes.Clear();
                        ChangesContinueFrom = timelineAfterSave.GetLastChangeId();
                    }
                }
            }
            else if (newChanges.Any())
            {
                // cache is empty, but we have new changes from save result
                // simply update the cache
                Changes.Clear();
                Changes.AddRange(newChanges);
                ChangesContinueFrom = newChangesContinueFrom;
            }
            else
            {
                // cache is empty and there are no changes; just update the
                // cache
                ChangesContinueFrom = timelineAfterSave.GetLastChangeId();
            }

            // Assigned last, because the branches above compare against the old timeline.
            Timeline = timelineAfterSave;
        }
    }
}
