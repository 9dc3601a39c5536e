/*
 * Carries the changed rules, keyed by int, as one message; the dictionary passed in is stored as
 * the same instance.
 */
using System.Collections.Generic;

namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertsUpdated
    {
        public Dictionary<int, TimelineAlertRuleDto> UpdatedValues { get; }

        public TimelineAlertsUpdated(Dictionary<int, TimelineAlertRuleDto> newValues)
        {
            this.UpdatedValues = newValues;
        }
    }
}
