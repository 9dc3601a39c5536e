using System;

// Stand-in for the EWS client proxy: a calendar item as FindItem returns it.
namespace Oblatix.ManicTime.Client.Exchange365WebService
{
    public class CalendarItemType
    {
        public string Subject { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }
    }
}
