using System;

// Stand-in for the EWS client proxy: the calendar view of a FindItem request. MaxEntriesReturned
// is sent only when MaxEntriesReturnedSpecified is set.
namespace Oblatix.ManicTime.Client.Exchange365WebService
{
    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }

        public DateTime EndDate { get; set; }

        public int MaxEntriesReturned { get; set; }

        public bool MaxEntriesReturnedSpecified { get; set; }
    }
}
