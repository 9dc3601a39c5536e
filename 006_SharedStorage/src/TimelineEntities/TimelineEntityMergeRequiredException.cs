/*
 * Internal exception that carries entity ids in DuplicateEntityIds. TimelineEntityHelper maps it
 * to MergeRequired and, in the feedback form, passes those ids on as ConflictedEntityIds.
 */
using System;

namespace Shared.Storage.TimelineEntities
{
    class TimelineEntityMergeRequiredException : InvalidOperationException
    {
        public int[] DuplicateEntityIds { get; }

        /// <summary>
        /// Uses the default InvalidOperationException message.
        /// </summary>
        public TimelineEntityMergeRequiredException(int[] duplicateEntityIds)
        {
            this.DuplicateEntityIds = duplicateEntityIds;
        }

        public TimelineEntityMergeRequiredException(string message, int[] duplicateEntityIds)
            : base(message)
        {
            this.DuplicateEntityIds = duplicateEntityIds;
        }

        public TimelineEntityMergeRequiredException(string message, Exception innerException, int[] duplicateEntityIds)
            : base(message, innerException)
        {
            this.DuplicateEntityIds = duplicateEntityIds;
        }
    }
}
