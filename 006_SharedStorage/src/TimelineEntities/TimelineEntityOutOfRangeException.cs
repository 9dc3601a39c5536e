/*
 * Internal exception that carries entity ids in OutOfRangeEntityIds. TimelineEntityHelper maps it
 * to EntityOutOfRange and, in the feedback form, passes those ids on as ConflictedEntityIds.
 */
using System;

namespace Shared.Storage.TimelineEntities
{
    class TimelineEntityOutOfRangeException : InvalidOperationException
    {
        public int[] OutOfRangeEntityIds { get; }

        /// <summary>
        /// Uses the default InvalidOperationException message.
        /// </summary>
        public TimelineEntityOutOfRangeException(int[] outOfRangeEntityIds)
        {
            this.OutOfRangeEntityIds = outOfRangeEntityIds;
        }

        public TimelineEntityOutOfRangeException(string message, int[] outOfRangeEntityIds)
            : base(message)
        {
            this.OutOfRangeEntityIds = outOfRangeEntityIds;
        }

        public TimelineEntityOutOfRangeException(string message, Exception innerException, int[] outOfRangeEntityIds)
            : base(message, innerException)
        {
            this.OutOfRangeEntityIds = outOfRangeEntityIds;
        }
    }
}
