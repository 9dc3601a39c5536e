/*
 * Defines an exception type with an optional message and inner exception, each constructor passing
 * its arguments unchanged to the base Exception.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineConstraintException : Exception
    {
        public TimelineConstraintException() { }

        public TimelineConstraintException(string message)
            : base(message)
        {
        }

        public TimelineConstraintException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
