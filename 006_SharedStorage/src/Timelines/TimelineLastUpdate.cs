/*
 * Records which system environment last updated a timeline and when, in UTC. CreateNow stamps the
 * current UTC time, while the constructor accepts any given time, for example one that was stored
 * earlier.
 */
using Finkit.ManicTime.Shared.SystemInformation;
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineLastUpdate
    {
        public SystemEnvironment Environment { get; }
        public DateTime UpdatedUtcTime { get; }

        public TimelineLastUpdate(SystemEnvironment environment, DateTime updatedUtcTime)
        {
            Environment = environment;
            UpdatedUtcTime = updatedUtcTime;
        }

        public static TimelineLastUpdate CreateNow(SystemEnvironment environment)
        {
            return new TimelineLastUpdate(environment, DateTime.UtcNow);
        }
    }
}
