/*
 * Signals that database data changed while a read was in progress, carrying an optional message
 * and inner exception.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class DBDataChangeDuringReadException : Exception
    {
        public DBDataChangeDuringReadException()
        {
        }

        public DBDataChangeDuringReadException(string message) : base(message)
        {
        }

        public DBDataChangeDuringReadException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// The serialization constructor lets the exception be rebuilt from SerializationInfo.
        /// </summary>
        protected DBDataChangeDuringReadException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
