/*
 * Immutable record of one stored database version entry: the database name, its parsed version,
 * free-form details text, and the registry entry's timestamp and UTC update time.
 */
namespace Shared.Storage.DatabaseVersioning
{
    using System;

    public class DatabaseVersionRow
    {
        public string Name { get; }

        public Version Version { get; }

        public string Details { get; }

        public RandomSequence Timestamp { get; }

        public DateTime UpdatedUtcTime { get; }

        public DatabaseVersionRow(string name, Version version, string details, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            
            if (version == null)
                throw new ArgumentNullException(nameof(version));
            
            if (timestamp == null)
                throw new ArgumentNullException(nameof(timestamp));
            
            Name = name;
            Version = version;
            // Details is the only reference argument not checked, so it may be null.
            Details = details;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }
    }
}
