using System;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client
{
    /// <summary>
    /// Both sides of one timeline at a point of its synchronization.
    /// </summary>
    public class TimelineSynchronizationStates
    {
        public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
        {
            Local = local;
            Remote = remote;
        }

        public TimelineSynchronizationState Local { get; }

        public TimelineSynchronizationState Remote { get; }

        /// <summary>
        /// How far the sides have come to agree, in percent: the public changes that the side
        /// behind holds of those the side ahead holds, with the local private changes still to
        /// send counted when changes flow both ways. For example, a server at 40 and a local
        /// timeline at 100 with no private changes give 40.
        /// </summary>
        public int GetProgress(TimelineSynchronizationDirection direction)
        {
            var localSequence = Local?.LastPublicChangeId?.Sequence ?? 0;
            var remoteSequence = Remote?.LastPublicChangeId?.Sequence ?? 0;
            var total = Math.Max(localSequence, remoteSequence) + (direction == TimelineSynchronizationDirection.Both ? Local?.PrivateChangeCount ?? 0 : 0);
            return total == 0 ? 100 : (int)(100L * Math.Min(localSequence, remoteSequence) / total);
        }
    }
}
