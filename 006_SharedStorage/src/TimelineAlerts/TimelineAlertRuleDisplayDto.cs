/*
 * Immutable display data for an alert rule: the name and color to show, and the Icon16 byte array
 * stored as passed.
 */
namespace Shared.Storage.TimelineAlerts
{
    public class TimelineAlertRuleDisplayDto
    {
        public string DisplayName { get; }

        public string Color { get; }

        public byte[] Icon16 { get; }

        public TimelineAlertRuleDisplayDto(string displayName, string color, byte[] icon16)
        {
            this.DisplayName = displayName;
            this.Color = color;
            this.Icon16 = icon16;
        }
    }
}
