/*
 * Internal exception that TimelineEntityHelper maps to EntityNotFound. No entity ids come with it,
 * so its feedback result holds an empty id array.
 */
using System;

namespace Shared.Storage.TimelineEntities
{
    class TimelineEntityNotFoundException : InvalidOperationException
    {
        public TimelineEntityNotFoundException()
        {
        }

        public TimelineEntityNotFoundException(string message)
            : base(message)
        {
        }

        public TimelineEntityNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
