using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    /// <summary>
    /// The "LastTimerDurations" setting: remembered timer durations, in stored order.
    /// </summary>
    public class SourceLastTimerDurations
    {
        public List<SourceLastDurationKeyValuePair> DurationList { get; set; }
    }
}
