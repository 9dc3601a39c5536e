/*
 * Internal exception that TimelineEntityHelper turns into EntityAlreadyExists. Because it is an
 * InvalidOperationException, any broader catch of that type also catches it.
 */
using System;

namespace Shared.Storage.TimelineEntities
{
    class TimelineEntityAlreadyExistsException : InvalidOperationException
    {
        public TimelineEntityAlreadyExistsException()
        {
        }

        public TimelineEntityAlreadyExistsException(string message)
            : base(message)
        {
        }

        public TimelineEntityAlreadyExistsException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
