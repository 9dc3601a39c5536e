using System;
using ManicTime.Client.ServerCommunication.V2.Resources;

namespace ManicTime.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// V3 form of a running stopwatch.
    /// </summary>
    public class V3StopwatchStateResource
    {
        public DateTimeOffset StartTime { get; set; }

        public string Tags { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// Null in, null out.
        /// </summary>
        public static V3StopwatchStateResource CreateFromV2Stopwatch(StopwatchStateResource stopwatch)
        {
            return stopwatch == null
                ? null
                : new V3StopwatchStateResource
                {
                    StartTime = stopwatch.StartTime,
                    Tags = stopwatch.Tags,
                    Notes = stopwatch.Notes
                };
        }
    }
}
