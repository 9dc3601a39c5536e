/*
 * Immutable row that pairs a name and optional details with a RandomSequence timestamp and a UTC
 * update time, all fixed by the constructor.
 */
using System;

namespace Shared.Storage.DatabaseVersioning
{
    public class DatabaseLastUseRow
    {
        public string Name { get; }

        public DatabaseLastUseDetails Details { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// Name and timestamp are required and throw ArgumentNullException when null; details may
        /// be null, and updatedUtcTime is stored as given.
        /// </summary>
        public DatabaseLastUseRow(string name, DatabaseLastUseDetails details, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (timestamp == null)
                throw new ArgumentNullException("timestamp");
            Name = name;
            Details = details;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
