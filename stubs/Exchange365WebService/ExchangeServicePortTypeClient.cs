using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;

// Stand-in for the EWS client proxy: FindItem in the calendar folder with a calendar view, the
// calendar items read back from the response.
namespace Oblatix.ManicTime.Client.Exchange365WebService
{
    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>
    {
        public const string MessagesNamespace = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace M = MessagesNamespace;
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Throws when Exchange answers with an error.
        /// </summary>
        public IEnumerable<CalendarItemType> FindCalendarItems(CalendarViewType calendarView)
        {
            var view = new XElement(M + "CalendarView",
                new XAttribute("StartDate", XmlConvert.ToString(calendarView.StartDate, XmlDateTimeSerializationMode.RoundtripKind)),
                new XAttribute("EndDate", XmlConvert.ToString(calendarView.EndDate, XmlDateTimeSerializationMode.RoundtripKind)));
            if (calendarView.MaxEntriesReturnedSpecified)
                view.Add(new XAttribute("MaxEntriesReturned", calendarView.MaxEntriesReturned));
            var findItem = new XElement(M + "FindItem", new XAttribute("Traversal", "Shallow"),
                new XElement(M + "ItemShape", new XElement(T + "BaseShape", "Default")),
                view,
                new XElement(M + "ParentFolderIds", new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "calendar"))));

            var request = Message.CreateMessage(Endpoint.Binding.MessageVersion, MessagesNamespace + "/FindItem", findItem.CreateReader());
            using (var response = Channel.FindItem(request))
            {
                if (response.IsFault)
                    throw new FaultException(MessageFault.CreateFault(response, int.MaxValue), response.Headers.Action);
                var body = (XElement)XNode.ReadFrom(response.GetReaderAtBodyContents());
                var message = body.Descendants(M + "FindItemResponseMessage").First();
                if ((string)message.Attribute("ResponseClass") == "Error")
                    throw new InvalidOperationException((string)message.Element(M + "MessageText"));
                return message.Descendants(T + "CalendarItem").Select(item => new CalendarItemType
                {
                    Subject = (string)item.Element(T + "Subject"),
                    Start = (DateTime)item.Element(T + "Start"),
                    End = (DateTime)item.Element(T + "End")
                }).ToArray();
            }
        }
    }
}
