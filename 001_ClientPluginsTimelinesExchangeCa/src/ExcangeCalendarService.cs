/*
 * Fetches calendar items between two times from the Office 365 Exchange Web Services endpoint
 * through a SOAP client, signing in with a username and password.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Oblatix.ManicTime.Client.Exchange365WebService;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExcangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri address = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
            // Transport mode sends everything over HTTPS, and Basic makes the client send the
            // username and password set below with each request.
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpointAddress = new EndpointAddress(address);

            var svc = new ExchangeServicePortTypeClient(binding, endpointAddress);

            svc.ClientCredentials.UserName.UserName = username;
            svc.ClientCredentials.UserName.Password = password;

            var calendarViewType = new CalendarViewType();
            calendarViewType.StartDate = from;
            calendarViewType.EndDate = to;
            calendarViewType.MaxEntriesReturned = 12;
            // With the Specified flag false, the generated serializer leaves the limit of 12 out
            // of the request.
            calendarViewType.MaxEntriesReturnedSpecified = false;
            
            return svc.FindCalendarItems(calendarViewType);
        }
    }
}
