/*
 * Immutable record of one device environment with its optional user-set display name, last update
 * time and concurrency timestamp. The constructor refuses an environment without an id, and the
 * With methods return changed copies, so one instance can be shared and cached without being
 * altered.
 */
using System;
using Finkit.ManicTime.Shared.SystemInformation;


namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironment
    {
        public string DeviceDisplayName { get; }
        public DateTime UpdatedUtcTime { get; }
        public RandomSequence Timestamp { get; }
        public SystemEnvironment Environment { get; }

        public TimelineEnvironment(SystemEnvironment environment, string deviceDisplayName, DateTime updatedUtcTime,
            RandomSequence timestamp)
        {
            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            // The environment id is also the document id that TimelineEnvironmentDatabase stores
            // this record under, so a record cannot exist without it.
            if (environment.EnvironmentId == null)
            {
                throw new ArgumentNullException(nameof(environment.EnvironmentId));
            }

            Environment = environment;
            DeviceDisplayName = deviceDisplayName;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        public TimelineEnvironment WithEnvironment(SystemEnvironment environment)
        {
            return new TimelineEnvironment(environment, DeviceDisplayName, UpdatedUtcTime, Timestamp);
        }
        
        public TimelineEnvironment WithDeviceDisplayName(string deviceDisplayName)
        {
            return new TimelineEnvironment(Environment, deviceDisplayName, UpdatedUtcTime, Timestamp);
        }

        public string GetDisplayName()
        {
            // A name set explicitly wins; otherwise the name reported by the environment is used,
            // and null comes back only when neither is set.
            return DeviceDisplayName ?? Environment?.DeviceName;
        }
    }
}
